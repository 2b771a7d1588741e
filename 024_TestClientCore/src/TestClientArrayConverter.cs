/*
 * Extends ArrayConverter so that array elements shown in the property grid get the same converter
 * overrides as ordinary properties. GetProperties takes the per-element descriptors from the base
 * class and wraps each one in a nested descriptor. That descriptor records the element's position
 * and forwards value access, reset and serialization checks to the inner descriptor. Only its
 * Converter differs: it comes from GetOverrideConverter. Unlike the object converter, the filter's
 * IsIgnored and KeepElementOrder are not applied here.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;

namespace TestClientCore {
    /// <summary>
    /// In addition to the normal array converting behavior, we want
    /// TestClientArrayConverterPropertyDescriptor properties
    /// </summary>
    public class TestClientArrayConverter : ArrayConverter
    {
        /// <summary>
        /// Set from PropertyType.GetElementType() by GetOverrideConverter; it fixes the type of the
        /// arrays that CreateInstance builds.
        /// </summary>
        readonly private Type _arrayElementType;
        readonly private TypeDescriptorFilter _filter;

        public TestClientArrayConverter(Type arrayElementType, TypeDescriptorFilter filter)
        {
            this._arrayElementType = arrayElementType;
            this._filter = filter;
        }

        public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
        {
            // propertyValues is ignored, so the result is always a zero-length array; for example,
            // an element type of int gives int[0].
            return Array.CreateInstance(this._arrayElementType, 0);
        }

        public override PropertyDescriptorCollection GetProperties(
            ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            // For an array value, the base ArrayConverter yields one descriptor per element.
            PropertyDescriptorCollection origProps = base.GetProperties(context, value, attributes);

            return WrapPropertyDescriptors(context, value, attributes, origProps, this._arrayElementType, this._filter);
        }

        /// <summary>
        /// Given a set of property descriptors, mutate each of them
        /// to use a special descriptor which can return a PropertyDescriptionsCollection
        /// instead of "Expandable".
        /// </summary>
        static private PropertyDescriptorCollection WrapPropertyDescriptors(ITypeDescriptorContext context, object value, Attribute[] attributes, IEnumerable origProps, Type arrayElementType, TypeDescriptorFilter filter)
        {
            List<PropertyDescriptor> props = new List<PropertyDescriptor>();

            foreach (PropertyDescriptor desc in origProps)
            {
                // props.Count is read before Add, so it is the zero-based position: the first
                // element gets 0, the second 1, following the order of origProps.
                props.Add(new TestClientArrayConverterPropertyDescriptor(desc, props.Count, arrayElementType, filter));
            }

            PropertyDescriptorCollection ret =
                new PropertyDescriptorCollection(props.ToArray(), false);
            return ret;
        }

        /// <summary>
        /// base(inner) copies the inner descriptor's name and attributes, so the grid labels and
        /// attribute checks match the element.
        /// </summary>
        public class TestClientArrayConverterPropertyDescriptor : PropertyDescriptor
        {
            private readonly TypeDescriptorFilter _filter;
            readonly int _index;
            readonly PropertyDescriptor _inner;
            readonly Type _arrayElementType;

            public int Index
            {
                get { return this._index; }
            }

            public TestClientArrayConverterPropertyDescriptor(PropertyDescriptor inner, int index, Type arrayElementType, TypeDescriptorFilter filter) : base(inner)
            {
                this._inner = inner;
                this._index = index;
                this._arrayElementType = arrayElementType;
                this._filter = filter;
            }

            public override TypeConverter Converter
            {
                get
                {
                    // Falls back to base.Converter when GetOverrideConverter returns null. That
                    // happens when the element carries a TypeConverterAttribute, or when its type
                    // already has a specific converter that is not an ArrayConverter. An element
                    // whose class has only the plain TypeConverter instead gets an
                    // AutoExpandableObjectConverter and is shown as "Name { ... }".
                    return AutoExpandablePropertyDescriptor.GetOverrideConverter(this, this._filter) ?? base.Converter;
                }
            }

            /// <summary>
            /// This member and the ones below forward to the inner descriptor, so reads and writes
            /// still go through the array element access that the base converter set up.
            /// </summary>
            public override bool CanResetValue(object component)
            {
                return this._inner.CanResetValue(component);
            }

            public override Type ComponentType
            {
                get
                {
                    return this._inner.ComponentType;
                }
            }

            public override object GetValue(object component)
            {
                return this._inner.GetValue(component);
            }

            public override bool IsReadOnly
            {
                get { return this._inner.IsReadOnly; }
            }

            public override Type PropertyType
            {
                get { return this._inner.PropertyType; }
            }

            public override void ResetValue(object component)
            {
                this._inner.ResetValue(component);
            }

            public override void SetValue(object component, object value)
            {
                this._inner.SetValue(component, value);
            }

            public override bool ShouldSerializeValue(object component)
            {
                return this._inner.ShouldSerializeValue(component);
            }
        }
    }
}
