/*
 * Builds a new HttpClient on every call, with an optional base address.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class HttpClientFactory
    {
        public static HttpClient Get(string baseUri, bool bypassCertificateValidation)
        {
            HttpClient httpClient = null;
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = SslBypass.RemoteCertificateValidation,
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            // The handler, with its validation callback and manual client-certificate option, is
            // attached only when bypassCertificateValidation is true; otherwise the client uses
            // default handling.
            if (bypassCertificateValidation)
                httpClient = new HttpClient(handler);
            else
                httpClient = new HttpClient();

            // A blank baseUri leaves BaseAddress unset, so requests must then use absolute URIs. A
            // non-blank value that is not an absolute URI makes new Uri throw UriFormatException.
            if (!string.IsNullOrWhiteSpace(baseUri))
                httpClient.BaseAddress = new Uri(baseUri);

            return httpClient;
        }
    }
}
