using System;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// The Lookup class consists only of the lookup table. Both
    /// directions use a linear search, which is fine for the small
    /// tables this is used with.
    /// 
    /// Find(string) returns the value registered under a name;
    /// Find(T) returns the name registered for a value.
    /// Either throws when nothing matches.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class Lookup<T>
    {
        // one name/value pair of the table
        public struct FindStruct
        {
            public string name;
            public T value;
            public FindStruct(string name, T value)
            {
                this.name = name;
                this.value = value;
            }
        }
        FindStruct[] list;
        public Lookup(params FindStruct[] list)
        {
            // The params array is kept as given, not copied.
            this.list = list;
        }
        /// <summary>
        /// With duplicate names, the first entry wins.
        /// </summary>
        public T Find(string name)
        {
            foreach (FindStruct fs in list)
                if (fs.name == name)
                    return fs.value;
            throw new Exception(name + " not found in list");
        }
        /// <summary>
        /// Uses value.Equals, so a null value throws before any comparison. With duplicate values,
        /// the first name wins.
        /// </summary>
        public string Find(T value)
        {
            foreach (FindStruct fs in list)
                if (value.Equals(fs.value))
                    return fs.name;
            throw new Exception(value.ToString() + " not found in list");
        }
    }
}
