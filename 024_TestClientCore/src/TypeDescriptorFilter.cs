using System.ComponentModel;

namespace TestClientCore {
    public class TypeDescriptorFilter
    {
        /// <summary>
        /// When true, properties keep their declaration order instead of the grid's sorting.
        /// </summary>
        public bool KeepElementOrder;

        /// <summary>
        /// [optional] Return true for any properties that aren't to be shown.
        /// </summary>
        public virtual bool IsIgnored(PropertyDescriptor pd) { return false; }

        /// <summary>
        /// [optional] Replace the name shown on the property grid.
        /// </summary>
        public virtual string GetDisplayName(PropertyDescriptor pd) { return null; }

        /// <summary>
        /// [optional] Replaces the TypeConverter for the given property type.
        /// </summary>
        public virtual TypeConverter GetTypeConverter(PropertyDescriptor pt) { return null; }
    }
}
