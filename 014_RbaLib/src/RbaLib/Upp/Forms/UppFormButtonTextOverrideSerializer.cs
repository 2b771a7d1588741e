using System;
using System.Globalization;
using MsrLib.Rba;

namespace RbaLib.Upp.Forms
{
    /// <summary>Helper routines for serializing <see cref="MsrLib.Rba.FormButtonTextOverride"/></summary>
    internal static class UppFormButtonTextOverrideSerializer
    {
        internal static string Serialize(FormButtonTextOverride src)
        {
            if (src == null) { throw new ArgumentNullException("src"); }
            // A non-null PromptId is written as an invariant-culture number; otherwise the literal
            // Text is used. For example, ButtonId 2 with PromptId 15 gives "B2,15".
            var parameter = src.PromptId != null ? src.PromptId.HasValue ? src.PromptId.Value.ToString(CultureInfo.InvariantCulture) : null : src.Text;
            return string.Format("B{0},{1}", src.ButtonId, parameter);
        }
    }
}
