namespace RbaLib
{
    partial class RbaMsrDevice
    {
        /// <summary>
        /// Error numbers the comm layer records in LastError (Win32 numbering, as SimObjectBase uses):
        /// 0x0102 is set when a reply is not received in time.
        /// </summary>
        private enum ErrorCode
        {
            InvalidResponse = 13,
            Timeout = 0x0102,
        }
    }
}
