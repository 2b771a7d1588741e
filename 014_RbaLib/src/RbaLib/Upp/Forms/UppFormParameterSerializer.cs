/*
 * Routes a form parameter to the serializer for its runtime type. The checks run in order: text
 * override, prompt text override, then button text override. Anything else uses its own string
 * form.
 */
using MsrLib.Rba;

namespace RbaLib.Upp.Forms
{
    /// <summary>Helper routines for serializing form parameters</summary>
    internal static class UppFormParameterSerializer
    {
        internal static string Serialize(FormParameter src)
        {
            var tParam = src as FormTextOverride;
            if (tParam != null) { return UppFormTextOverrideSerializer.Serialize(tParam); }
            var ptParam = src as FormPromptTextOverride;
            if (ptParam != null) { return UppFormPromptTextOverrideSerializer.Serialize(ptParam); }
            var btParam = src as FormButtonTextOverride;
            if (btParam != null) { return UppFormButtonTextOverrideSerializer.Serialize(btParam); }
            // No specific serializer matched, so the parameter's ToString() result is sent as is.
            return src.ToString();
        }
    }
}
