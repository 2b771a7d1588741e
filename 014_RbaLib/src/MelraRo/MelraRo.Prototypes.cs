/*
 * Declares two enums; None is first in each, so default values read as None.
 */
namespace MelraRo
{
    internal enum FormDataType
    {
        None,
        Unknown,
        FireEvent,
        GetVariable,
        SetVariable,
        FormName
    }

    internal enum PosPortalEventClass
    {
        None,
        NormalEvent,
        EmvEvent
    }
}
