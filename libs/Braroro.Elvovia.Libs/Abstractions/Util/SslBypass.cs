using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public static class SslBypass
    {
        /// <summary>
        /// Certificate validation callback that accepts any server certificate.
        /// </summary>
        public static bool RemoteCertificateValidation(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }
    }
}
