/*
 * Manual-entry display modes; ManualEntryDisabled is -1, so the zero default is DoNotDisplay
 * rather than disabled.
 */
namespace RbaLib.Upp.Enums
{
    internal enum UppEnterCardMode
    {
        ManualEntryDisabled = -1,
        DoNotDisplay = 0,
        DisplayButtonPromptForCardExpiryCvv = 1,
        DisplayButtonPromptForCardExpiry = 2,
        DisplayButtonPromptForCardCvv = 3,
        DisplayButtonPromptForCardOnly = 4,
        DoNotDisplayDynamicEntry = 5,
        DisplayButtonDynamicEntry = 6,
    }
}
