/*
 * AmaMessage holds one outgoing HTTP request: its target Uri, method, media type and JSON body,
 * together with identifying keys and retry bookkeeping (RetryCount, SkipCount, RetryAfterDtUtc).
 * The copying constructor clones every property of an existing message. The creating constructor
 * fills in a new message with zero counters and a timestamp. Equality compares every property,
 * while the hash uses only Id.
 */
using System;
using System.Net.Http;
using System.Diagnostics;

namespace PellaRen.AssetManagement.Client.Queue
{
    /// <summary>
    /// Represents an AssetManagement message
    /// </summary>
    [DebuggerDisplay("Id = {Id,nq}, Message = {Message,nq}")]
    internal class AmaMessage : IEquatable<AmaMessage>
    {
        /// <summary>
        /// Leaves every property at its default: Id 0, null strings and references, and
        /// DateTime.MinValue for both timestamps, so the caller must fill in the fields it needs.
        /// </summary>
        internal AmaMessage() { }

        /// <summary>
        /// Create a copy of an AmaMessage
        /// </summary>
        /// <param name="ama">AmaMessage to copy</param>
        internal AmaMessage(AmaMessage ama)
        {
            if (ama == null)
            {
                throw new ArgumentNullException(nameof(ama));
            }

            // Id is copied as well, so the copy compares equal to the source until either one is
            // changed.
            Id = ama.Id;
            RemoteApplication = ama.RemoteApplication;
            RegistrationId = ama.RegistrationId;
            EventName = ama.EventName;
            Uri = ama.Uri;
            HttpMethod = ama.HttpMethod;
            MediaType = ama.MediaType;
            Message = ama.Message;
            DuplicateCheckKey = ama.DuplicateCheckKey;
            RetryCount = ama.RetryCount;
            DeviceId = ama.DeviceId;
            EventType = ama.EventType;
            DateUtc = ama.DateUtc;
            Version = ama.Version;
            SkipCount = ama.SkipCount;
            RetryAfterDtUtc = ama.RetryAfterDtUtc;
        }

        /// <summary>
        /// Creates a new AssetManagement message
        /// </summary>
        /// <param name="remoteApplication">RemoteApplication </param>
        /// <param name="registrationId">Registration Id</param>
        /// <param name="eventName">Event Name</param>
        /// <param name="uri">Uri</param>
        /// <param name="httpMethod">Http Method</param>
        /// <param name="mediaType">Media Type</param>
        /// <param name="message">Message</param>
        /// <param name="duplicateCheckKey">Duplicate Check Key</param>
        /// <param name="deviceId">Device Id</param>
        /// <param name="eventType">Event Type</param>
        /// <param name="version">Version</param>
        internal AmaMessage(
            RemoteApplication remoteApplication,
            string registrationId,
            string eventName,
            Uri uri,
            HttpMethod httpMethod,
            MediaType mediaType,
            string message,
            string duplicateCheckKey,
            string deviceId,
            int? eventType,
            string version = null)
        {
            RemoteApplication = remoteApplication;
            // Null or empty input becomes the empty-Guid string, so after this constructor
            // RegistrationId is never null or empty.
            RegistrationId = string.IsNullOrEmpty(registrationId) ? Guid.Empty.ToString() : registrationId;
            EventName = eventName;
            Uri = uri;
            HttpMethod = httpMethod;
            MediaType = mediaType;
            Message = message;
            DuplicateCheckKey = duplicateCheckKey;
            RetryCount = 0;
            DeviceId = deviceId;
            EventType = eventType;
            // A single UtcNow reading is reused for RetryAfterDtUtc below, so the two timestamps
            // start exactly equal rather than differing by a few ticks.
            DateUtc = DateTime.UtcNow;
            Version = version;
            SkipCount = 0;
            RetryAfterDtUtc = DateUtc;
        }

        /// <summary>
        /// Not set by the creating constructor, so it stays 0 until something assigns it.
        /// </summary>
        internal long Id { get; set; }

        internal DateTime DateUtc { get; set; }

        internal RemoteApplication RemoteApplication { get; set; }

        internal string RegistrationId { get; set; }

        internal string EventName { get; set; }

        internal Uri Uri { get; set; }

        internal HttpMethod HttpMethod { get; set; }

        internal MediaType MediaType { get; set; }

        /// <summary>
        /// Message (JSON)
        /// </summary>
        internal string Message { get; set; }

        internal string DuplicateCheckKey { get; set; }

        internal string DeviceId { get; set; }

        internal int? EventType { get; set; }

        internal int RetryCount { get; set; }

        internal string Version { get; set; }

        internal int SkipCount { get; set; }

        internal DateTime RetryAfterDtUtc { get; set; }

        /// <summary>
        /// Casting to object compares references without calling this operator again. A non-null
        /// left delegates to Equals; otherwise the result is true only when both sides are null.
        /// </summary>
        public static bool operator ==(AmaMessage left, AmaMessage right)
        {
            if ((object)left != null)
            {
                return left.Equals(right);
            }
            return (object)right == null;
        }

        public static bool operator !=(AmaMessage left, AmaMessage right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Any object that is not an AmaMessage becomes null through "as", and Equals(AmaMessage)
        /// returns false for null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as AmaMessage);
        }

        public bool Equals(AmaMessage other)
        {
            if ((object)other == null)
            {
                return false;
            }

            // All sixteen properties must match, so a copy whose RetryCount or RetryAfterDtUtc has
            // changed is no longer equal to the original. DateTime.Equals compares ticks only and
            // ignores Kind.
            return (Id == other.Id &&
                    DateUtc.Equals(other.DateUtc) &&
                    DeviceId == other.DeviceId &&
                    DuplicateCheckKey == other.DuplicateCheckKey &&
                    EventName == other.EventName &&
                    EventType == other.EventType &&
                    HttpMethod == other.HttpMethod &&
                    MediaType == other.MediaType &&
                    Message == other.Message &&
                    RegistrationId == other.RegistrationId &&
                    RemoteApplication == other.RemoteApplication &&
                    RetryAfterDtUtc.Equals(other.RetryAfterDtUtc) &&
                    RetryCount == other.RetryCount &&
                    SkipCount == other.SkipCount &&
                    Uri == other.Uri &&
                    Version == other.Version);
        }

        /// <summary>
        /// Equal messages share an Id, so basing the hash on Id alone stays consistent with Equals.
        /// In the default unchecked context the cast keeps the low 32 bits, so Id 4294967297 hashes
        /// to 1.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)Id;
        }
    }
}
