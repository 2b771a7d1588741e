using System;

namespace MsrLib.Mock
{
    /// <summary>
    /// BeginCardRead of the mock device: the options of the requested read.
    /// </summary>
    public class MockCardReadEventArgs : EventArgs
    {
        public MockCardReadEventArgs(CardReadOptions options)
        {
            Options = options;
        }

        public CardReadOptions Options { get; private set; }
    }
}
