/*
 * Guard extensions that throw when an argument is null or blank and fill in the argument name
 * through CallerArgumentExpression; for example, path.ThrowIfNullOrWhiteSpace() reports the name
 * path.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace PellaRen.Common
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Returns the value so the check can sit inline in an assignment. NotNull tells the
        /// compiler the value is non-null after the call.
        /// </summary>
        [DebuggerHidden]
        public static T ThrowIfNull<T>([NotNull] this T value, [CallerArgumentExpression("value")] string? paramName = null)
            where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }

            return value;
        }

        public static void ThrowIfNullOrWhiteSpace([NotNull] this string value, [CallerArgumentExpression("value")] string? paramName = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Null, empty and whitespace-only input each get their own exception or message,
                // the same split CopyDirectory makes by hand.
                if (value == null)
                {
                    throw new ArgumentNullException(paramName);
                }
                if (value.Length == 0)
                {
                    throw new ArgumentException(paramName + " cannot be empty.", paramName);
                }
                throw new ArgumentException(paramName + " cannot be only white space.", paramName);
            }
        }
    }
}
