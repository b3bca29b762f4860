/*
 * Handles each posted trip in turn. It builds a semicolon-separated longitude,latitude path from
 * the trip's origin and its points, then GETs that path from the configured service with today's
 * date. The JSON reply is read into DrivingTraffic, and the route with the shortest duration is
 * reduced to a TravelTime. Trips run one after another and block on each reply, so results keep
 * the request's order. The static HttpClient and serializer options are shared by every request.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Config;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Models;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Models.Mireo;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Controllers
{
    public class RoutingController :
        HostedControllerBase
    {
        private readonly IServiceConfig serviceConfig;
        
        // This is here to not exhaust local port count after repetitive requests
        private static readonly HttpClient httpClient = new HttpClient();
        // Mireo responses are using snake caste whilst elvovia is pascal case
        private static readonly System.Text.Json.JsonSerializerOptions jsonOptions =
            new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

        /// <summary>
        /// The config is supplied by the container that DependencyFactory sets up.
        /// </summary>
        public RoutingController(
            IServiceConfig serviceConfig)
        {
            this.serviceConfig = serviceConfig;
        }

        [HttpPost]
        [Route("api/[controller]/[action]")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(TravelTimeResponse), 200)]
        [EnableCors("allowAny")]
        public ActionResult<TravelTimeResponse> TravelTime([FromBody] TravelTimeRequest req)
        {
            var resp = new TravelTimeResponse();
            // Captured once, so every trip in one request is sent with the same date.
            var now = DateTimeOffset.Now;
            foreach (var trip in req.Trips)
            {
                // Invariant culture keeps a dot as the decimal separator. For example, origin (lon
                // 10.5, lat 45.25) with one point (11, 46) gives "10.5,45.25;11,46".
                var waypoints = $"{trip.Origin.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                                $"{trip.Origin.Latitude.ToString(CultureInfo.InvariantCulture)};" +
                                string.Join(';',
                                            trip.Waypoints.Select(x =>
                                                                      $"{x.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                                                                      $"{x.Latitude.ToString(CultureInfo.InvariantCulture)}"));

                var uri = $"{serviceConfig.MireoUrl}/{waypoints}?date={now:yyyy-MM-dd}";
                // Reading Result blocks until the body arrives. A non-success status or network
                // error surfaces as an exception wrapped in AggregateException, which stops the
                // whole request.
                var responseBody = httpClient.GetStringAsync(uri);
                var drivingTraffic = System.Text.Json.JsonSerializer
                                  .Deserialize<DrivingTraffic>(responseBody.Result, jsonOptions);
                resp.TravelTimes.Add(Map(drivingTraffic, trip));
            }

            return resp;
        }

        /// <summary>
        /// If Routes is empty, route is null, so Distance stays null and Duration becomes 0. For
        /// example, durations [300, 120] pick 120 with that route's distance.
        /// </summary>
        private static TravelTime Map(DrivingTraffic traffic, Trip trip)
        {
            // Order by and choose first gives the route with the smallest duration
            var route = traffic.Routes.OrderBy(x => x.Duration).FirstOrDefault();
            return new TravelTime
                   {
                       Distance = route?.Distance,
                       Duration = route?.Duration ?? 0,
                       Trip = trip
                   };
        }
    }
}
