/*
 * Sends synchronous POST requests and deserializes the JSON replies with Newtonsoft.
 * PostAsJsonWithJsonResponse serializes an object and delegates to PostWithJsonResponse, which
 * builds the query string, forces TLS 1.2 for the duration of the send, checks the status and
 * parses the body. A single static lock serializes every call in the process, across all
 * HttpClient instances.
 */
using Newtonsoft.Json;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public static class NewtonsoftHttpClientExtensions
    {
        private static readonly object _lockObj = new object();

        public static T PostWithJsonResponse<T>(this HttpClient httpClient,
            string baseUri,
            bool bypassCertificateValidation,
            Dictionary<string, string> parameters,
            HttpContent httpContent,
            JsonSerializerSettings settings = null,
            CancellationToken cancellationToken = default)
        {
            // The lock spans the send, the status check and the parse, so the process-wide
            // protocol swap below never interleaves between two calls made through this class.
            lock (_lockObj)
            {
                var uri = baseUri;
                // Keys and values are escaped; for example, {"a":"x y"} yields baseUri?a=x%20y. A
                // null value makes Uri.EscapeDataString throw ArgumentNullException.
                if (parameters != null && parameters.Any())
                    uri = baseUri + "?" + string.Join("&", parameters.Select(kvp => Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value)));

                // A certificate bypass is the HttpClient's own: its handler accepts any certificate
                // for that client only.
                var originalProtocol = ServicePointManager.SecurityProtocol;

                // SecurityProtocol is a process-wide setting, and the finally block restores the
                // previous value even if the send throws.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpResponseMessage response;
                try
                {
                    // .Result blocks the calling thread, and a failure surfaces wrapped in an
                    // AggregateException.
                    response = httpClient.PostAsync(uri, httpContent, cancellationToken).Result;
                }
                finally
                {
                    ServicePointManager.SecurityProtocol = originalProtocol;
                }

                // A non-2xx status throws HttpRequestException before any deserialization is
                // attempted.
                response.EnsureSuccessStatusCode();

                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result, settings);
            }
        }

        public static T PostAsJsonWithJsonResponse<T>(this HttpClient httpClient, string baseUri, bool bypassCertificateValidation, Dictionary<string, string> parameters, object value, JsonSerializerSettings settings = null, CancellationToken cancellationToken = default)
        {
            var serialized = JsonConvert.SerializeObject(value, settings);
            // The same settings serialize the request body and later deserialize the response.
            return PostWithJsonResponse<T>(httpClient, baseUri, bypassCertificateValidation, parameters, new StringContent(serialized, Encoding.UTF8, "application/json"), settings, cancellationToken);
        }
    }
}
