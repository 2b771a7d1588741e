namespace WelsaLor.Utilities
{
    /// <summary>
    /// Decision values of lane responses: the one-letter codes, and the words the gateway replies
    /// with.
    /// </summary>
    public static class LaneValues
    {
        public const string A = "A";
        public const string E = "E";
        public const string F = "F";
        public const string R = "R";
        public const string ACCEPT = "ACCEPT";
        public const string FAILURE = "FAILURE";
    }
}
