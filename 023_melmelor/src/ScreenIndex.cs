/*
 * Lists the predefined reader screens that displayPredefinedScreen accepts, numbered in
 * declaration order from DSP_EXT_DECLINED = 0 to DSP_EXT_CANCELEDRM = 15.
 */
namespace melmelor
{
    public enum ScreenIndex
    {
        DSP_EXT_DECLINED=0,
        DSP_EXT_DECLINEDRM,
        DSP_EXT_APPROVED,
        DSP_EXT_APPROVEDRM,
        DSP_EXT_COMPLETE,
        DSP_EXT_PROCESSING,
        DSP_EXT_PROCESSING2,
        DSP_EXT_AUTHORISING2,
        DSP_EXT_NOTSUPPORTED,
        DSP_EXT_NOTSUPPORTEDRM,
        DSP_EXT_CARD_ERROR,
        DSP_EXT_CARD_ERRORRM,
        DSP_EXT_NOT_ACCEPTED,
        DSP_EXT_NOT_ACCEPTEDRM,
        DSP_EXT_CANCELED,
        DSP_EXT_CANCELEDRM

    }
}
