/*
 * Serializable host-response data type that adds nothing to HostResponseData beyond a public
 * parameterless constructor.
 */
using System;

namespace MsrLib
{
    [Serializable]
    public sealed class KeyData : HostResponseData
    {
        public KeyData()
            : base()
        {
        }
    }
}
