/*
 * Renders a generic text override as a one-letter element type, the element ID and a prompt index
 * or number, separated by a comma.
 */
using System;
using System.Globalization;
using MsrLib.Rba;

namespace RbaLib.Upp.Forms
{
    /// <summary>Helper routines for serializing <see cref="FormTextOverride"/></summary>
    internal class UppFormTextOverrideSerializer
    {
        internal static string Serialize(FormTextOverride src)
        {
            if (src == null) { throw new ArgumentNullException("src"); }
            // The B or T prefix is chosen by the IsButton flag.
            var elementType = src.IsButton ? 'B' : 'T';
            // A non-null PromptIndex is written as an invariant-culture number; otherwise
            // PromptIndexNumber is written. For example, a button with TextElementId 1 and
            // PromptIndex 7 gives "B1,7".
            var textOrPromptIndex = src.PromptIndex != null ? src.PromptIndex.HasValue ? src.PromptIndex.Value.ToString(CultureInfo.InvariantCulture) : null : src.PromptIndexNumber;
            return string.Format("{0}{1},{2}", elementType, src.TextElementId, textOrPromptIndex);
        }
    }
}
