/*
 * TravelTimes starts as an empty list, so the controller can append results without creating it.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models
{
    public class TravelTimeResponse
    {
        public List<TravelTime> TravelTimes { get; set; } = new List<TravelTime>();
    }
}
