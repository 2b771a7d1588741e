/*
 * Wraps a reflected field or property behind one abstract type, so callers can read, write and get
 * the type of either member in the same way. Each Create overload picks a private sealed subclass,
 * and the MemberInfo overload chooses by MemberType. Each wrapper keeps its reflection object in a
 * readonly field and passes every call straight on to it.
 */
using System;
using System.Reflection;

namespace FenbeVan
{
	/// <summary>
	/// Generalized version that abstracts both fields and properties for reflection.
	/// </summary>
	public abstract class PropertyOrField
	{
		#region Abstract methods
		public abstract System.Reflection.MemberInfo MemberInfo {get;}
		public abstract System.Type DataType {get;}
		/// <summary>
		/// o is the target instance; reflection ignores it for static members.
		/// </summary>
		public abstract object GetValue(object o);
		public abstract void SetValue(object o, object value);
		#endregion

		#region Sealed private implementation subclasses
		private sealed class FieldWrapper : PropertyOrField{
			private readonly System.Reflection.FieldInfo field;

			public FieldWrapper(System.Reflection.FieldInfo f){
				// A null member is rejected here, so either typed Create overload throws
				// ArgumentNullException for null.
				if(f == null){
					throw new ArgumentNullException("f");
				}
				this.field = f;
			}

			public System.Reflection.FieldInfo Field{
				get{
					return this.field;
				}
			}

			public override System.Reflection.MemberInfo MemberInfo{
				get{
					return this.Field;
				}
			}

			public override System.Type DataType{
				get{
					return this.Field.FieldType;
				}
			}

			public override object GetValue(object o){
				return field.GetValue(o);
			}

			public override void SetValue(object o, object value){
				field.SetValue(o,value);
			}
		}
		private sealed class PropertyWrapper : PropertyOrField{
			private readonly System.Reflection.PropertyInfo prop;

			public PropertyWrapper(System.Reflection.PropertyInfo p){
				if(p == null){
					throw new ArgumentNullException("p");
				}
				this.prop = p;
			}

			public System.Reflection.PropertyInfo Property{
				get{
					return this.prop;
				}
			}

			public override System.Reflection.MemberInfo MemberInfo{
				get{
					return this.Property;
				}
			}

			public override System.Type DataType{
				get{
					return this.Property.PropertyType;
				}
			}

			public override object GetValue(object o){
				// No index arguments are passed, so only non-indexed properties can be read or
				// written.
				return prop.GetValue(o, null);
			}

			public override void SetValue(object o, object value){
				prop.SetValue(o,value,null);
			}
		}
		#endregion

		#region Wrapper Construction Methods
		private static PropertyOrField CreateFieldWrapper(System.Reflection.FieldInfo f){
			return new FieldWrapper(f);
		}
		private static PropertyOrField CreatePropertyWrapper(System.Reflection.PropertyInfo p){
			return new PropertyWrapper(p);
		}

		public static PropertyOrField Create(System.Reflection.PropertyInfo pi){
			return PropertyOrField.CreatePropertyWrapper(pi);
		}
		public static PropertyOrField Create(System.Reflection.FieldInfo fi){
			return PropertyOrField.CreateFieldWrapper(fi);
		}
		public static PropertyOrField Create(System.Reflection.MemberInfo mi){
			// A null mi throws NullReferenceException here, before either wrapper's check runs.
			if(mi.MemberType == MemberTypes.Field){
				return CreateFieldWrapper((System.Reflection.FieldInfo)mi);
			}
			else if(mi.MemberType == MemberTypes.Property){
				return CreatePropertyWrapper((System.Reflection.PropertyInfo)mi);
			}
			else{
				// Methods, events, constructors and every other member kind are rejected.
				throw new ArgumentException("Invalid member type " + mi.MemberType.ToString(),"mi");
			}
		}
		#endregion
	}
}
