/*
 * Body posted to TravelTime. Trips is enumerated once, in order, and yields one TravelTime per
 * trip.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models
{
    public class TravelTimeRequest
    {
        public IEnumerable<Trip> Trips { get; set; }
    }
}
