/*
 * Keeps one shared HttpClient per tag for the whole process, built on first request from options
 * that a caller's callback supplies. A lazily created singleton holds a concurrent tag-to-client
 * map. Later calls with the same tag return the stored client and ignore their callback.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;

namespace Rest.HttpClientExtensions
{
    public sealed class HttpClientProvider
    {
        private static readonly Lazy<HttpClientProvider> lazy = new Lazy<HttpClientProvider>(() => new HttpClientProvider());
        private readonly ConcurrentDictionary<string, HttpClient> httpClients;

        public static HttpClientProvider Instance { get => lazy.Value; }

        HttpClientProvider() =>
            this.httpClients = new ConcurrentDictionary<string, HttpClient>();

        /// <summary>
        /// When several threads ask for a new tag at once, the dictionary factory can run more than
        /// once, so optionsProvider may be called repeatedly, but only one client is stored and
        /// handed to every caller.
        /// </summary>
        public HttpClient GetOrAdd(
            string tag,
            Func<string, HttpClientProviderOptions> optionsProvider) =>
            this.httpClients.GetOrAdd(
                tag,
                (key) =>
                {
                    HttpClientProviderOptions httpClientOptions = optionsProvider(key);

                    // A null Timeout means 30 seconds.
                    TimeSpan timeout = httpClientOptions.Timeout ?? TimeSpan.FromSeconds(30);

                    if (httpClientOptions.Handler != null)
                        return new HttpClient(httpClientOptions.Handler)
                        {
                            BaseAddress = httpClientOptions.BaseAddress,
                            Timeout = timeout,
                        };

                    return new HttpClient()
                    {
                        BaseAddress = httpClientOptions.BaseAddress,
                        Timeout = timeout,
                    };
                });
    }

    public class HttpClientProviderOptions
    {
        public HttpClientProviderOptions(
                string tag,
                Uri baseAddress,
                TimeSpan? timeout = null,
                HttpClientHandler handler = null)
        {
            this.BaseAddress = baseAddress;
            this.Tag = tag;
            this.Handler = handler;
            this.Timeout = timeout;
        }

        /// <summary>
        /// This is read only when the client is first built, so changing it later does not affect a
        /// cached client.
        /// </summary>
        public Uri BaseAddress { get; set; }

        public string Tag { get; }

        public HttpClientHandler Handler { get; }

        public TimeSpan? Timeout { get; }
    }
}
