using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    [Collection("Services")]
    public class RoutingEngineTests
    {
        private readonly Services services;

        public RoutingEngineTests(Services services)
        {
            this.services = services;
        }

        [Fact]
        public void TravelTime_AnswersEachTripInOrderWithTheFastestRoute()
        {
            // [longitude, latitude] of each trip's origin and waypoints.
            var trips = new[]
            {
                new[] { new[] { 15.97, 45.81 }, new[] { 16.00, 45.80 } },
                new[] { new[] { 15.00, 45.00 }, new[] { 15.10, 45.10 }, new[] { 15.00, 45.20 } },
            };
            var request = new { trips = trips.Select(t => new { origin = Point(t[0]), waypoints = t.Skip(1).Select(Point) }) };

            var response = this.services.RoutingEngine.Post("/api/Routing/TravelTime", request);
            var answer = JsonNode.Parse(response.Content.ReadAsStringAsync().Result)["travelTimes"].AsArray();

            Assert.Equal(trips.Length, answer.Count);
            for (var i = 0; i < trips.Length; i++)
            {
                Assert.Equal(trips[i][0][1], (double)answer[i]["trip"]["origin"]["latitude"]);
                Assert.Equal(trips[i].Last()[0], (double)answer[i]["trip"]["waypoints"].AsArray().Last()["longitude"]);
                var coordinates = string.Join(';', trips[i].Select(p => FormattableString.Invariant($"{p[0]},{p[1]}")));
                var routes = JsonNode.Parse(this.services.RoutingEngine.Http.GetStringAsync($"{Repo.MireoUrl}/{coordinates}?date={DateTime.Now:yyyy-MM-dd}").Result)["routes"].AsArray();
                var fastest = routes.OrderBy(r => (int)r["duration"]).First();
                Assert.Equal((int)fastest["distance"], (double)answer[i]["distance"]);
                Assert.Equal((int)fastest["duration"], (double)answer[i]["duration"]);
            }
        }

        private static object Point(double[] p) => new { longitude = p[0], latitude = p[1] };
    }
}
