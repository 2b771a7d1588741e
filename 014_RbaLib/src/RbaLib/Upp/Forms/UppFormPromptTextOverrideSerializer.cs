using System;
using System.Globalization;
using MsrLib.Rba;

namespace RbaLib.Upp.Forms
{
    /// <summary>Helper routines for serializing <see cref="FormPromptTextOverride"/></summary>
    internal static class UppFormPromptTextOverrideSerializer
    {
        internal static string Serialize(FormPromptTextOverride src)
        {
            if (src == null) { throw new ArgumentNullException("src"); }
            // A non-null PromptId is written as an invariant-culture number; otherwise Text is
            // used. For example, LabelId 3 with no PromptId and Text "Hi" gives "T3,Hi".
            var parameter = src.PromptId != null ? src.PromptId.HasValue ? src.PromptId.Value.ToString(CultureInfo.InvariantCulture) : null : src.Text;
            return string.Format("T{0},{1}", src.LabelId, parameter);
        }
    }
}
