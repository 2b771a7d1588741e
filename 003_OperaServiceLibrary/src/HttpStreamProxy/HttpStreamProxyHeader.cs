/*
 * Immutable pair of workstation id and optional auth token, fixed at construction.
 */
namespace OperaServiceLibrary.HttpStreamProxy
{
    internal class HttpStreamProxyHeader
    {
        public readonly string WorkstationId;
        public readonly string AuthToken;

        public HttpStreamProxyHeader(string workstationId, string authToken)
        {
            WorkstationId = workstationId;
            AuthToken = authToken;
        }

        /// <summary>
        /// Leaves AuthToken null by chaining to the two-argument constructor.
        /// </summary>
        public HttpStreamProxyHeader(string workstationId) : this(workstationId, null)
        {
        }
    }
}
