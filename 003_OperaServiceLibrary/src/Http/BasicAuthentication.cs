using System;
using System.Collections.Specialized;
using System.Text;

namespace OperaServiceLibrary.Http
{
    /// <summary>
    /// HTTP basic authentication against one configured user name and password: the request must
    /// carry "Authorization: Basic base64(user:pass)" with exactly these credentials.
    /// </summary>
    public class BasicAuthentication : IHttpAuthentication
    {
        private readonly string _expected;

        public BasicAuthentication(string user, string pass)
        {
            _expected = user + ":" + pass;
        }

        public bool IsAuthenticated(NameValueCollection headers)
        {
            var value = headers?["Authorization"];
            const string scheme = "Basic ";
            if (value == null || !value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(scheme.Length).Trim()));
                return credentials == _expected;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
