namespace WelsaLor
{
    /// <summary>
    /// Used to support the EventReplay/FollowupRequest duplicate pattern in DCC offline follow-ups.
    /// </summary>
    public class FollowupData
    {
        /// <summary>
        /// Data replayed in the follow-up request after an approval.
        /// </summary>
        public string SignatureData;
        public string ChipData;
    }
}
