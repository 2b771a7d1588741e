using System;

namespace MsrLib.Mock
{
    /// <summary>
    /// AuthorizeCompleted of the mock device: the host's answer the caller gave.
    /// </summary>
    public class MockAuthorizeResultEventArgs : EventArgs
    {
        public MockAuthorizeResultEventArgs(HostResponseData hostResponseData)
        {
            HostResponseData = hostResponseData;
        }

        public HostResponseData HostResponseData { get; private set; }
    }
}
