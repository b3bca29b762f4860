using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Models;

namespace Braroro.Elvovia.TC.RoutingEngineHttpClient
{
    /// <summary>
    /// Client of RoutingEngine's REST API; the HttpClient's BaseAddress is the service's root.
    /// </summary>
    public class RoutingEngineRoutingClient
    {
        private readonly HttpClient httpClient;

        public RoutingEngineRoutingClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>
        /// One travel time per trip of the request, in the same order.
        /// </summary>
        public async Task<TravelTimeResponse> TravelTimeAsync(TravelTimeRequest request)
        {
            var response = await this.httpClient.PostAsJsonAsync("api/Routing/TravelTime", request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TravelTimeResponse>();
        }
    }
}
