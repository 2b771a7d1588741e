using System.Runtime.Serialization;

namespace WelsaLor
{
    /// <summary>
    /// The answer of ISusannaAgent.PingFreeway: whether the gateway's health check answered OK,
    /// how long the call took, and the status text (or the error).
    /// </summary>
    [DataContract]
    public class PingResult
    {
        public PingResult(bool success, int elapsedMilliseconds, string message)
        {
            Success = success;
            ElapsedMilliseconds = elapsedMilliseconds;
            Message = message;
        }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public int ElapsedMilliseconds { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
