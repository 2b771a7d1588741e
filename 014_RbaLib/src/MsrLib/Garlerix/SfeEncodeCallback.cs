using System.Collections.Generic;

namespace MsrLib.Garlerix
{
    /// <summary>
    /// Encodes the sensitive fields of a submitted form (name and secret value of each) into the
    /// text handed to the caller in place of the clear values.
    /// </summary>
    public delegate string SfeEncodeCallback(IList<KeyValuePair<string, SecretString>> sensitiveData);
}
