/*
 * Serializable pair of a RecoverAction and a delay, with a type converter that lets designer
 * serialization write it as a call to the two-argument constructor. Delay is 1 when the
 * parameterless constructor is used.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Reflection;

namespace ServiceUtils
{
	[ Serializable ]
	[ TypeConverter( typeof( FailureActionConverter ) ) ]
	public class FailureAction
	{
		private RecoverAction type;
		private int delay = 1;
		
		public FailureAction()
		{
		}
		
		public FailureAction( RecoverAction actionType, int actionDelay )
		{
			type = actionType;
			delay = actionDelay;
		}
		
		public RecoverAction Type
		{
			get { return type; }
			set { type = value; }
		}
		
		public int Delay
		{
			get { return delay; }
			set { delay = value; }
		}
	}

	public class FailureActionConverter : ExpandableObjectConverter
	{
		public override bool CanConvertTo( ITypeDescriptorContext context, Type destinationType )
		{
			if( destinationType == typeof( InstanceDescriptor ) )
				return true;
			return base.CanConvertTo( context, destinationType );
		}
		
		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType )
		{
			if( value is FailureAction && destinationType == typeof( InstanceDescriptor ) )
			{
				var sa = (FailureAction)value;
				// The InstanceDescriptor names the (RecoverAction, int) constructor with the
				// current Type and Delay as arguments; true marks the description complete, so no
				// property setters are emitted after it.
				return new InstanceDescriptor( typeof( FailureAction ).GetConstructor( new Type[] {typeof( RecoverAction ), typeof( int )} ), new object[] {sa.Type, sa.Delay}, true );
			}
			return base.ConvertTo( context, culture, value, destinationType );
		}
	}
}
