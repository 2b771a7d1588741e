using System.Collections.Generic;

namespace PellaRen.Common.PersistedData
{
    /// <summary>
    /// A node of named values with child nodes, such as a registry key.
    /// </summary>
    public interface IHierarchicalPersistedData
    {
        string Path { get; }

        T GetValue<T>(string key);

        void SetValue<T>(string key, T value);

        string GetValueAsString(string key);

        IEnumerable<KeyValuePair<string, string>> GetValuesAsStrings();

        IEnumerable<KeyValuePair<string, object>> GetValues();

        IEnumerable<IHierarchicalPersistedData> GetChildren();

        string ExportAsJson();
    }
}
