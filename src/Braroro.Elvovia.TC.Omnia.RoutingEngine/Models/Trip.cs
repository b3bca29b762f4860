/*
 * One trip: an origin plus further points. Each is written as a longitude,latitude pair, origin
 * first, when the request path is built.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models
{
    public class Trip
    {
        public GeographyPoint Origin { get; set; }
        public IEnumerable<GeographyPoint> Waypoints { get; set; }
    }
}
