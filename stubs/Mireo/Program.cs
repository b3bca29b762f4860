// Stand-in for the Mireo routing server, which is not available here.
// GET /route/{lon,lat;lon,lat;...}?date=yyyy-MM-dd answers a DrivingTraffic JSON computed from
// the coordinates: two routes along the points, a direct one through town at 50 km/h and a
// faster one by ring road (30% longer at 90 km/h), listed slowest first. Distances are whole
// metres and durations whole seconds. Unreadable coordinates or date answer 400.
using System.Globalization;

var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();

app.MapGet("/route/{coordinates}", (string coordinates, string? date) =>
{
    var points = new List<double[]>();
    foreach (var pair in coordinates.Split(';'))
    {
        var values = pair.Split(',');
        if (values.Length != 2
            || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
            || !double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
            || Math.Abs(longitude) > 180 || Math.Abs(latitude) > 90)
        {
            return Results.BadRequest($"Unreadable coordinates '{pair}'");
        }

        points.Add(new[] { longitude, latitude });
    }

    if (points.Count < 2 || !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
    {
        return Results.BadRequest("At least two coordinates and a date yyyy-MM-dd are needed");
    }

    var legs = points.Zip(points.Skip(1), Metres).ToList();
    return Results.Json(new
    {
        code = "Ok",
        uuid = Guid.NewGuid(),
        routes = new[] { Route("town", legs, 1.0, 50), Route("ring road", legs, 1.3, 90) },
        waypoints = points.Select(p => new { name = string.Empty, location = p }),
    });
});

app.Run();

// A route whose legs are the straight legs lengthened by detour, driven at kmh.
static object Route(string summary, List<double> legs, double detour, double kmh)
{
    var routeLegs = legs.Select(metres => new
    {
        distance = (int)Math.Round(metres * detour),
        duration = (int)Math.Round(metres * detour / (kmh / 3.6)),
        summary,
        steps = new List<string>(),
    }).ToList();
    var duration = routeLegs.Sum(l => l.duration);
    return new
    {
        distance = routeLegs.Sum(l => l.distance),
        duration,
        geometry = string.Empty,
        legs = routeLegs,
        weight = duration,
        weight_name = "duration",
    };
}

// Great-circle distance in metres between two [longitude, latitude] points.
static double Metres(double[] from, double[] to)
{
    double Radians(double degrees) => degrees * Math.PI / 180;
    var dLat = Radians(to[1] - from[1]);
    var dLon = Radians(to[0] - from[0]);
    var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Radians(from[1])) * Math.Cos(Radians(to[1])) * Math.Pow(Math.Sin(dLon / 2), 2);
    return 6371000 * 2 * Math.Asin(Math.Sqrt(a));
}
