using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that an output is not <see langword="null"/> even if the
    /// corresponding type allows it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class NotNullAttribute : Attribute
    {
        /// <summary>
        /// .NET Framework 4.6.2 does not ship these attributes. The C# compiler recognizes them by
        /// full name, so declaring them under the framework namespaces enables the nullable flow
        /// analysis used on IsUri's out parameter. They are internal to avoid clashing with copies
        /// in other assemblies.
        /// </summary>
        public NotNullAttribute()
        {
        }
    }

    /// <summary>
    /// Specifies that the output will be non-<see langword="null"/> if the
    /// named parameter is non-<see langword="null"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// Initializes the attribute with the specified return value condition.
        /// </summary>
        /// <param name="returnValue">
        /// The return value condition. If the method returns this value, the associated parameter will not be <see langword="null"/>.
        /// </param>
        public NotNullWhenAttribute(bool returnValue) { ReturnValue = returnValue; }

        /// <summary>
        /// Gets the return value condition.
        /// </summary>
        public bool ReturnValue { get; }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that a method parameter corresponding to this attribute will capture the provided
    /// parameter expression.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    internal sealed class CallerArgumentExpressionAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CallerArgumentExpressionAttribute" /> class.
        /// </summary>
        /// <param name="parameterName">
        /// The name of the targeted parameter.
        /// </param>
        public CallerArgumentExpressionAttribute(string parameterName)
        {
            // The name must match another parameter of the same method. The compiler then passes
            // that argument's source text as the string value.
            ParameterName = parameterName;
        }

        /// <summary>
        /// Gets the target parameter name of the <see cref="CallerArgumentExpressionAttribute" />.
        /// </summary>
        public string ParameterName { get; }
    }
}
