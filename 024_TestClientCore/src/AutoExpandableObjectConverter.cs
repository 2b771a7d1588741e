using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TestClientCore
{
    /// <summary>
    /// A TypeConverter that implements ExpandableObjectConverter. The default
    /// behavior of ExpandableObjectConverter is to display an expandable
    /// property (shown in the PropertyGrid) as "(Expandable)" if there is no
    /// TypeConverter defined for that property. This is unacceptable to the
    /// average user of the property grid, who has to click on the property
    /// to see how to edit it.
    ///
    /// This converter uses reflection to print out a reasonable representation
    /// of the object on ConvertTo. In effect, we are giving TypeConverters
    /// better-than-default behavior for properties with no TypeConverter.
    /// </summary>
    public class AutoExpandableObjectConverter : System.ComponentModel.ExpandableObjectConverter
    {
        /// <summary>
        /// Shared with every property descriptor this converter creates, so nested levels hide,
        /// rename and convert properties by the same rules.
        /// </summary>
        private readonly TypeDescriptorFilter _filter;

        public AutoExpandableObjectConverter(TypeDescriptorFilter filter)
        {
            this._filter = filter;
        }

        /// <summary>
        /// Creates an instance using the default ExpandableObjectConverter behavior.
        /// </summary>
        public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
        {
            return base.CreateInstance(context, propertyValues);
        }

        /// <summary>
        /// We can always convert a complex type to a string by printing the
        /// property names and values. In this way the property is no longer
        /// shown as "(Expandable)".
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Null values and non-string targets go to the base converter, so only a non-null object
        /// is stringified.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, Object value, Type destinationType)
        {
            if (value != null && destinationType == typeof(string))
            {
                return StringifyIt(context, culture, value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Per thread, so two threads rendering at once do not add to each other's depth count.
        /// </summary>
        [ThreadStatic]
        private static int stringify_depth = 0;

        /// <summary>
        /// Produces "TypeName { A = 1, B = x }", listing only non-null properties in the order
        /// GetProperties returns them.
        /// </summary>
        private string StringifyIt(ITypeDescriptorContext context, CultureInfo culture, object obj)
        {
            // ensure there's no infinite recursion if there are circular references
            if (stringify_depth > 100)
            {
                throw new System.InvalidOperationException("Infinite recursion detected!");
            }

            // The increment comes before the try so the finally always undoes exactly one
            // increment, even when a nested call throws.
            ++stringify_depth;
            try
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(obj.GetType().Name);
                sb.Append(" { ");

                bool printedOne = false;

                // Goes through this converter's own GetProperties, so ignored properties are left
                // out of the text as they are out of the grid.
                foreach (PropertyDescriptor prop in GetProperties(context, obj))
                {
                    object value = prop.GetValue(obj);
                    if (value != null)
                    {
                        if (printedOne)
                        {
                            sb.Append(", ");
                        }
                        else
                        {
                            printedOne = true;
                        }

                        sb.Append(prop.Name).Append(" = ");

                        // Make sure to display value using the converter for its type.
                        TypeConverter converter = prop.Converter;
                        // Each value uses its property's converter, which may be another
                        // AutoExpandableObjectConverter; nested objects recurse through here, and
                        // that is what the depth check limits.
                        sb.Append(converter.ConvertToString(value));
                    }
                }

                sb.Append(" }");

                return sb.ToString();
            }
            finally
            {
                --stringify_depth;
            }
        }

        /// <summary>
        /// Given a set of property descriptors, mutate each of them
        /// to use a special descriptor which can return a PropertyDescriptionsCollection
        /// instead of "Expandable".
        /// </summary>
        static public PropertyDescriptorCollection WrapPropertyDescriptors(ITypeDescriptorContext context, object value, Attribute[] attributes, IEnumerable origProps, TypeDescriptorFilter filter)
        {
            // Only properties the filter keeps get wrapped; the original descriptor is replaced by
            // one built from the reflected PropertyInfo.
            List<PropertyDescriptor> props = new List<PropertyDescriptor>();

            // keep this parallel for the final sort operation
            List<string> originalOrder = new List<string>();
            foreach (PropertyDescriptor desc in origProps)
            {
                if (filter.IsIgnored(desc))
                {
                    continue;
                }
                AutoExpandablePropertyDescriptor newDesc = new AutoExpandablePropertyDescriptor(
                        desc.ComponentType.GetProperty(desc.Name), filter);
                props.Add(newDesc);

                // before we lose track of this name, save it
                originalOrder.Add(desc.Name);
            }

            PropertyDescriptorCollection ret =
                new PropertyDescriptorCollection(props.ToArray(), false);

            if (filter.KeepElementOrder)
            {
                // Sorting by the saved names restores declaration order; otherwise the grid keeps
                // its own order, usually alphabetical.
                ret = ret.Sort(originalOrder.ToArray());
            }
            return ret;
        }

        /// <summary>
        /// Overrides GetProperties only to discover what original behavior is and
        /// then calls WrapPropertyDescriptors to modify it.
        /// </summary>
        public override PropertyDescriptorCollection GetProperties(
            ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            // The base call supplies the descriptors, which are then filtered and wrapped.
            PropertyDescriptorCollection origProps = base.GetProperties(context, value, attributes);
            return WrapPropertyDescriptors(context, value, attributes, origProps, this._filter);
        }
    }
}
