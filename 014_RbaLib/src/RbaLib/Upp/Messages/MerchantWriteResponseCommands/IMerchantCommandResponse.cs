namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
    /// <summary>One merchant command answer carried in a "17." merchant data write response.</summary>
    internal interface IMerchantCommandResponse
    {
        /// <summary>The command answered</summary>
        MerchantDataWriteResponse.CommandType Command { get; }
    }
}
