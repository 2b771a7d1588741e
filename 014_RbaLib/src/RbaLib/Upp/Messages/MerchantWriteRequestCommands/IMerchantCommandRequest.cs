using System.Text;

namespace RbaLib.Upp.Messages.MerchantWriteRequestCommands
{
    /// <summary>One merchant command carried in a "17." merchant data write request.</summary>
    internal interface IMerchantCommandRequest
    {
        /// <summary>Command being issued</summary>
        MerchantDataWriteRequest.CommandType Command { get; }

        /// <summary>Convert the command to network bytes</summary>
        byte[] Serialize(Encoding messageEncoding);
    }
}
