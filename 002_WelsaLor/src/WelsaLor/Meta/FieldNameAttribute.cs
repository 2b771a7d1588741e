using System;

namespace WelsaLor.Meta
{
   /// <summary>
   /// Provides the ability to provide a different wire name for a message property then the runtime uses.
   /// </summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class FieldNameAttribute : Attribute 
   {
      /// <summary>
      /// The name that will be used when communicating with the device.
      /// </summary>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string")]
      public string WireName { get; set; }

      /// <summary>
      /// Name thay identifies the serialization method the runtime uses for this property.
      /// </summary>
      public string SerializeMethod { get; set; }

      /// <summary>
      /// Name thay identifies the de-serialization method the runtime uses for this property.
      /// </summary>
      public string DeserializeMethod { get; set; }

      /// <summary>
      /// Default ctor.
      /// </summary>
      public FieldNameAttribute()
      {
      }

      /// <summary>
      /// Assigns the initial values to properties.
      /// </summary>
      /// <param name="wireName"><seealso cref="WireName" /></param>
      public FieldNameAttribute(string wireName)
      {
         // Only the wire name is set here. SerializeMethod, DeserializeMethod and NestedStructure
         // stay null or false unless they are given as named arguments, e.g. [FieldName("x",
         // NestedStructure = true)].
         WireName = wireName;
      }

      /// <summary>
      /// Used to indicate that the property is a nested/embedded structure 
      /// (instead of scalar (single) value)
      /// In Xml:
      /// <Field>
      ///       <SubField1>value1</SubField1>
      ///       <SubField2>value2</SubField2>
      /// </Field>
      /// </summary>
      public bool NestedStructure { get; set; }
   }
}
