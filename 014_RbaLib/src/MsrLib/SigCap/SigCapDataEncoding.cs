namespace MsrLib.SigCap
{
    /// <summary>
    /// A binary wire form for captured signature points.
    /// </summary>
    public abstract class SigCapDataEncoding
    {
        public abstract byte[] Encode(ISigCapData data);

        public abstract ISigCapData Decode(byte[] data);
    }
}
