namespace RbaLib
{
    /// <summary>
    /// A Spin-the-BIN request ("19." or "86.") taken apart, and the card type the driver answers it with.
    /// </summary>
    internal struct SpinTheBinData
    {
        public string message;
        public char entryModeCode;
        public char track1Code;
        public char track2Code;
        public char reserved;
        public string counter_acctnum;
        public string card_bin;
        public string src;
        public string track1;
        public string track2;
        public char use_card_type;
    }
}
