using System.Reflection;
using System.ComponentModel;
using System;
using System.Collections.Generic;

namespace TestClientCore {

    /// <summary>
    /// An implementatiom of a PropertyDescriptor that is sufficient for use
    /// with the XmlSerializer-decorated classes.
    /// </summary>
    public class AutoExpandablePropertyDescriptor : System.ComponentModel.PropertyDescriptor
    {
        private readonly System.Reflection.PropertyInfo prop;
        private readonly TypeDescriptorFilter _filter;

        /// <summary>
        /// The base gets no attributes; the reflected attributes, inherited ones included, are set
        /// just below instead.
        /// </summary>
        public AutoExpandablePropertyDescriptor(System.Reflection.PropertyInfo prop, TypeDescriptorFilter filter) : base(prop.Name, null)
        {
            this.prop = prop;
            this._filter = filter;
            List<Attribute> attrs = new List<Attribute>((Attribute[])prop.GetCustomAttributes(typeof(Attribute), true));
            this.AttributeArray = attrs.ToArray();
        }

        public override string DisplayName
        {
            get
            {
                var then = this._filter.GetDisplayName(this);
                // Falls back to the property name when the filter gives no name.
                return then ?? base.DisplayName;
            }
        }

        public override object GetEditor(Type editorBaseType)
        {
            return base.GetEditor(editorBaseType);
        }

        public override bool CanResetValue(object component)
        {
            DefaultValueAttribute attr =
                (DefaultValueAttribute)Attributes[typeof(DefaultValueAttribute)];

            object value = GetValue(component);

            // If there is no attribute provided, then the default is
            // the default value of the type.
            object def;
            // With no DefaultValueAttribute the default is default(T): 0 for an int, false for a
            // bool, null for a reference type.
            if (attr == null)
            {
                Type t = PropertyType;
                def = t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            else
            {
                def = attr.Value;
            }

            // We have to use object.Equals rather than comparing the
            // values here because these values
            // are usually boxed objects (int, bool, etc.)
            return !object.Equals(def, value);
        }

        public override Type ComponentType
        {
            get { return prop.ReflectedType; }
        }

        public override object GetValue(object component)
        {
            // A null component reads as null rather than throwing.
            return component == null ? null : prop.GetValue(component, null);
        }

        public override bool IsReadOnly
        {
            // Read-only means no public setter; a property with only a non-public setter counts as
            // read-only.
            get { return prop.GetSetMethod() == null; }
        }

        public override Type PropertyType
        {
            get { return prop.PropertyType; }
        }

        public override void ResetValue(object component)
        {
            if (component == null)
            {
                return;
            }

            DefaultValueAttribute attr =
                (DefaultValueAttribute)Attributes[typeof(DefaultValueAttribute)];

            if (attr != null)
            {
                // A DefaultValueAttribute provides an actual constant value
                SetValue(component, attr.Value); // will fire the onchanged event
            }
            else
            {
                // no default attribute means the default (i.e. vast majority
                // of cases) is to instantiate the type

                if (PropertyType.IsValueType)
                {
                    SetValue(component, Activator.CreateInstance(PropertyType));
                }
                else
                {
                    SetValue(component, null);
                }
            }
        }

        public override void SetValue(object component, object value)
        {
            if (component == null)
            {
                return;
            }

            // The change event fires only after the reflected set succeeds.
            prop.SetValue(component, value, null);
            OnValueChanged(component, System.EventArgs.Empty);
        }

        public override bool ShouldSerializeValue(object component)
        {
            if (component == null)
            {
                return false;
            }

            // A value is serialized only when it differs from its default, so the grid shows it in
            // bold only in that case.
            return CanResetValue(component);
        }

        /// <summary>
        /// Allow us to override any value other than a properly-implemented TypeConverterAttribute.
        /// </summary>
        public static TypeConverter GetOverrideConverter(PropertyDescriptor propDesc, TypeDescriptorFilter filter)
        {
            // If the user specifies a TypeConverter, use that.
            if (propDesc.Attributes != null)
            {
                // Any TypeConverterAttribute returns null, so the caller falls back to
                // base.Converter, which honours that attribute.
                foreach (Attribute a in propDesc.Attributes)
                {
                    if (a is TypeConverterAttribute)
                    {
                        return null;
                    }
                }
            }

            TypeConverter ret = filter == null ? null : filter.GetTypeConverter(propDesc);
            if (ret != null)
            {
                return ret;
            }

            // If there is no user-specified TypeConverter, we will look for
            // one internally for the type itself. This will always succeed,
            // because at worst there exists a TypeConverter for the most
            // general case (System.Object). We will see if we found a more
            // specific converter then the base TypeConverter, in which case we
            // just use that. Otherwise we return an AutoExpandableObjectConverter.
            ret = TypeDescriptor.GetConverter(propDesc.PropertyType);

            // A plain TypeConverter would display "(Expandable)" or the ToString text, so complex
            // types get the expanding converter instead.
            if (ret == null || ret.GetType() == typeof(TypeConverter))
            {
                return new AutoExpandableObjectConverter(filter);
            }

            if (ret.GetType() == typeof(ArrayConverter))
            {
                // GetElementType is only relied on here because ArrayConverter was chosen for an
                // array property type.
                return new TestClientArrayConverter(propDesc.PropertyType.GetElementType(), filter);
            }

            // A specific converter (numbers, strings and the like) is left to base.Converter.
            return null;
        }

        /// <summary>
        /// Uses the override converter where there is one, so that
        /// properties can be converted via ConvertTo and displayed fully
        /// in the property grid.
        /// </summary>
        public override TypeConverter Converter
        {
            get
            {
                return GetOverrideConverter(this, this._filter) ?? base.Converter;
            }
        }
    }
}
