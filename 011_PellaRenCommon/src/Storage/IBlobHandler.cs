namespace PellaRen.Common.Storage
{
    /// <summary>
    /// Collects files and text under relative paths and packages them as one zip blob.
    /// </summary>
    public interface IBlobHandler
    {
        string Name { get; }

        void Copy(string source, string destination);

        void AppendLine(string path, string content);

        void WriteAllLines(string path, string[] contents);

        void WriteAllText(string path, string contents);

        byte[] Package();
    }
}
