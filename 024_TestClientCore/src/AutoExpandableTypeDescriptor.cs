/*
 * Wraps any object so component-model consumers such as the property grid see it through a
 * TypeDescriptorFilter. Most queries are forwarded to the static TypeDescriptor methods on the
 * wrapped object, and the true argument tells them to ignore custom type descriptors. Properties
 * come from the wrapped object and are filtered and rewrapped by
 * AutoExpandableObjectConverter.WrapPropertyDescriptors. GetPropertyOwner returns the wrapped
 * object, so those descriptors read and write the wrapped object and not the wrapper.
 */
using System;

namespace TestClientCore
{
    public class AutoExpandableTypeDescriptor : System.ComponentModel.ICustomTypeDescriptor
    {
        private readonly object _realobj;
        private readonly TypeDescriptorFilter _filter;

        /// <summary>
        /// Returns null and objects that are already wrappers unchanged, so wrapping twice never
        /// nests wrappers; any other object gets the default XML filter.
        /// </summary>
        public static object Wrap(object o)
        {
            if (o == null || o is AutoExpandableTypeDescriptor)
            {
                return o;
            }
            else
            {
                return new AutoExpandableTypeDescriptor(o);
            }
        }

        public object WrappedObject
        {
            get { return this._realobj; }
        }

        /// <summary>
        /// The default XmlTypeDescriptorFilter hides read-only and XmlIgnore properties, shows XML
        /// element or attribute names, and swaps in the XML bool and enum converters.
        /// </summary>
        public AutoExpandableTypeDescriptor(object realobj)
            : this(realobj, new XmlTypeDescriptorFilter())
        {
        }

        public AutoExpandableTypeDescriptor(object realobj, TypeDescriptorFilter filter)
        {
            this._realobj = realobj;
            this._filter = filter;
        }

        /// <summary>
        /// The descriptors built by WrapPropertyDescriptors come from the wrapped object's own
        /// PropertyInfo, so they must be handed the wrapped object; the wrapper has no such
        /// properties.
        /// </summary>
        object System.ComponentModel.ICustomTypeDescriptor.GetPropertyOwner(System.ComponentModel.PropertyDescriptor pd)
        {
            return this._realobj;
        }

        System.ComponentModel.AttributeCollection System.ComponentModel.ICustomTypeDescriptor.GetAttributes()
        {
            return System.ComponentModel.TypeDescriptor.GetAttributes(this._realobj, true);
        }

        string System.ComponentModel.ICustomTypeDescriptor.GetClassName()
        {
            return System.ComponentModel.TypeDescriptor.GetClassName(this._realobj, true);
        }

        string System.ComponentModel.ICustomTypeDescriptor.GetComponentName()
        {
            return System.ComponentModel.TypeDescriptor.GetComponentName(this._realobj, true);
        }

        /// <summary>
        /// A new converter is created on every call, and it shares this wrapper's filter.
        /// </summary>
        System.ComponentModel.TypeConverter System.ComponentModel.ICustomTypeDescriptor.GetConverter()
        {
            // Unlike the straight ICustomTypeDescriptor, we want this to display
            // as if it were an instance of this class, and so we use what would
            // normally be automatically used, that is, an AutoExpandableObjectConverter.
            return new AutoExpandableObjectConverter(this._filter);
        }

        System.ComponentModel.EventDescriptor System.ComponentModel.ICustomTypeDescriptor.GetDefaultEvent()
        {
            return System.ComponentModel.TypeDescriptor.GetDefaultEvent(this._realobj, true);
        }

        System.ComponentModel.PropertyDescriptor System.ComponentModel.ICustomTypeDescriptor.GetDefaultProperty()
        {
            return System.ComponentModel.TypeDescriptor.GetDefaultProperty(this._realobj, true);
        }

        object System.ComponentModel.ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return System.ComponentModel.TypeDescriptor.GetEditor(this._realobj, editorBaseType, true);
        }

        System.ComponentModel.EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            // These event lookups pass the wrapper itself, not the wrapped object.
            return System.ComponentModel.TypeDescriptor.GetEvents(this, attributes, true);
        }

        System.ComponentModel.EventDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetEvents()
        {
            return System.ComponentModel.TypeDescriptor.GetEvents(this, true);
        }

        System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties()
        {
            // Forwarding with null attributes means both overloads go through the same filtering
            // and wrapping path.
            return ((System.ComponentModel.ICustomTypeDescriptor)this).GetProperties(null);
        }

        /// <summary>
        /// Wraps the property descriptors of the wrapped object.
        /// </summary>
        System.ComponentModel.PropertyDescriptorCollection System.ComponentModel.ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            // The true argument skips any custom descriptor, so this call never re-enters this
            // wrapper. A null context is passed on because none is available here.
            System.ComponentModel.PropertyDescriptorCollection origProps =
                System.ComponentModel.TypeDescriptor.GetProperties(this._realobj, attributes, true);

            return AutoExpandableObjectConverter.WrapPropertyDescriptors(
                null, this._realobj, attributes, origProps, this._filter);
        }
    }
}
