using System;

namespace WelsaLor.Meta
{
   /// <summary>
   /// Provides metadata about a type to be serialized or de-serialized by the message engine.
   /// This information is used to allow the message formatting code
   /// to be general purpose.
   /// </summary>
   [AttributeUsage(AttributeTargets.Class)]
   public class MessageStructureAttribute : Attribute 
   {
      /// <summary>
      /// The function code in a request/response that indicates what the type represents
      /// if it is a message.
      /// </summary>
      public string FunctionCode { get; set; }

      /// <summary>
      /// Default initialized object.
      /// </summary>
      public MessageStructureAttribute()
      {

      }

      /// <summary>
      /// Assigns the initial values to properties.
      /// </summary>
      /// <param name="functionCode"><seealso cref="FunctionCode" /></param>
      public MessageStructureAttribute(string functionCode)
      {
         // Stored as given, including null. The parameterless constructor also leaves it null,
         // which fits types that are not messages themselves.
         FunctionCode = functionCode;
      }
   }
}
