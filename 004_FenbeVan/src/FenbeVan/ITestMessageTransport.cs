/*
 * Sends one request object, with a cancellation token, and returns its transport data.
 */
using System.Threading;

namespace FenbeVan
{
    internal interface ITestMessageTransport
    {
        TestMessageTransportData SubmitRequest(object requestObject, CancellationToken cancelToken);
    }
}
