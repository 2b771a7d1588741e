using System;
using System.Collections.Generic;

namespace PellaRen.Common.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and, when includeInner is set, of its inner exceptions,
        /// joined by separator.
        /// </summary>
        public static string GetFlattenedMessage(this Exception exception, bool includeInner, string separator)
        {
            var messages = new List<string>();
            for (var e = exception; e != null; e = includeInner ? e.InnerException : null)
            {
                messages.Add(e.Message);
            }
            return string.Join(separator, messages);
        }
    }
}
