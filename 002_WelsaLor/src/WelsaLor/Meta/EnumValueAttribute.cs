using System;

namespace WelsaLor.Meta
{
   /// <summary>
   /// Provides additional meaning to values defined in an enum declaration. By applying
   /// this attribute to an enum element, the value of the element can be specified using
   /// the other SML notation for the value.
   ///
   /// <para>
   /// For example, if an enum named <c>PaymentMethodeType</c> defined a element named
   /// <c>EBT</c>, <c>&lt;field name="PaymentMethodType" type="unicodeString" set="EBT"/&gt;</c>
   /// the value of the element in SML would be <c>EBT</c>.  If it was decorated with
   /// <c> [EnumValue("#49765")] </c> then the value would be <c>#49765</c>, and if it was
   /// decorated with <c>[EnumValue(null, "&e3;a")] </c> then the alias would also be
   /// recogized as the value.  See the SML reference for information about the SML syntax.
   /// </para> 
   /// </summary>
   [AttributeUsage(AttributeTargets.Field)]
   public class EnumValueAttribute : Attribute 
   {
      /// <summary>
      /// The name that the element will be known by in the SML other than the element identifier.
      /// Not providing a value will make defaulting behavior eligble.
      /// </summary>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string")]
      public string Name { get; set; }

      /// <summary>
      /// Names that not the normal element identifier that may be used to identify
      /// the element as an option. 
      /// </summary>
      public string[] Aliases { get; set; }

      /// <summary>
      /// Default ctor.
      /// </summary>
      public EnumValueAttribute()
      {

      }

      /// <summary>
      /// Assigns the initial values to properties.
      /// </summary>
      /// <param name="name"><seealso cref="Name" /></param>
      /// <param name="aliases"><seealso cref="Aliases"/></param>
      public EnumValueAttribute(string name, params string[] aliases)
      {
         // Name may be null, as in the [EnumValue(null, "&e3;a")] form. The property doc says that
         // leaving it unset makes the element eligible for defaulting behavior.
         Name = name;
         // Because of params, leaving out the aliases stores an empty array. Passing an explicit
         // null array stores null, so readers of Aliases must handle both.
         Aliases = aliases;
      }
   }
}
