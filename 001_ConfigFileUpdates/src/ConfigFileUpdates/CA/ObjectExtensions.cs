/*
 * Supplies ThrowIfNull, which throws ArgumentNullException naming the caller's argument expression
 * when the value is null and otherwise returns the value, so the check can sit inside an
 * assignment.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace ConfigFileUpdates.CA
{
    internal static class ObjectExtensions
    {
        [DebuggerHidden]
        public static T ThrowIfNull<T>([NotNull] this T value, [CallerArgumentExpression("value")] string paramName = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(paramName);
            }

            return value;
        }
    }
}
