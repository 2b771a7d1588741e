namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// Encoder for the TRANA004 reply to a TRANQ004 hotel request; its body is the TRANA002
    /// layout, so it decodes through TranA002Codec.Decode.
    /// </summary>
    public class TranA004Codec : TranA002Codec
    {
        public TranA004Codec() : base("TRANA004") { }
    }
}
