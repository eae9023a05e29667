using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Text.Json.Nodes;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    // A login that the cloud refused.
    public class AuthError : AuthenticationException
    {
        public AuthError(string msg) : base(msg) { }
    }

    // An owner that the cloud does not know, or knows under another account.
    public class BadAccount : AuthenticationException
    {
        public BadAccount(string msg) : base(msg) { }
    }

    // One request to the Gallerel cloud; a status of error surfaces as WebException.
    internal static class GallerelRequest
    {
        public static HttpWebResponse Send(string method, string url, string token, JsonNode body = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            if (token != null) {
                req.Headers["X-Auth-Token"] = token;
            }
            if (body != null) {
                req.ContentType = "application/json";
                using var writer = new StreamWriter(req.GetRequestStream());
                writer.Write(body.ToJsonString());
            }
            return (HttpWebResponse)req.GetResponse();
        }
    }
}
