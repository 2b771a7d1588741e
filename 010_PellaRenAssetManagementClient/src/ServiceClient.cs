/*
 * Sends one HTTP request and returns its status and body text. It can add Basic credentials from a
 * registration lock, an application-name header and a UTF-8 body. Error statuses from the server
 * come back as ordinary responses; other network failures are rethrown.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Net;
using System.Text;

namespace PellaRen.AssetManagement.Client {
    internal static class ServiceClient {
        public static AssetManagementResponse Request(RemoteApplication remoteApplication, Uri uri, Uri proxyUri, HttpMethod httpMethod, string content,
            MediaType mediaType, Registration.RegistrationLock registrationLock = null) {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = httpMethod.Method;

            if (proxyUri != null)
                req.Proxy = new WebProxy(proxyUri);

            if (registrationLock != null) {
                string userName = registrationLock.RegistrationId;
                // The password part joins the current and pending passwords with a colon. With id
                // "r1", password "p" and nothing pending, the encoded text is "r1:p:".
                string password = $"{registrationLock.Password}:{registrationLock.NewPassword}";
                string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}"));
                req.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            }

            // The header is left off for RemoteApplication.All.
            if (remoteApplication != RemoteApplication.All)
                req.Headers["X-Application-Name"] = remoteApplication.GetName();
            // Without content, no content type, length or body is sent. The body must be written
            // before GetResponse is called.
            if (!string.IsNullOrEmpty(content)) {
                byte[] payload = Encoding.UTF8.GetBytes(content);

                req.ContentType = mediaType.GetName();
                req.ContentLength = payload.Length;

                // Write message
                using (Stream stream = req.GetRequestStream())
                    stream.Write(payload, 0, payload.Length);
            }

            var response = new AssetManagementResponse();

            try {
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    response.StatusCode = resp.StatusCode;
                    response.Content = GetHttpWebResponseContent(resp);
                }
            }
            catch (WebException ex) {
                // ProtocolError means the server answered with an error status such as 404 or 500,
                // whose body is still read. Timeouts and connection failures propagate to the
                // caller.
                if (ex.Status == WebExceptionStatus.ProtocolError) {
                    response.StatusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    response.Content = GetHttpWebResponseContent((HttpWebResponse)ex.Response);
                }
                else
                    throw;
            }
            return response;
        }

        /// <summary>
        /// Reads the whole body. With no encoding given, StreamReader decodes UTF-8 unless a
        /// byte-order mark says otherwise.
        /// </summary>
        private static string GetHttpWebResponseContent(HttpWebResponse httpWebResponse) {
            using (Stream responseStream = httpWebResponse.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                    return reader.ReadToEnd();
        }
    }
}
