/*
 * One candidate route. The controller copies Distance and Duration from the fastest route into
 * TravelTime. Weight_name still matches a snake-case "weight_name" field because matching is
 * case-insensitive.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models.Mireo
{
    public class Route
    {
        public int Distance { get; set; }
        public int Duration { get; set; }
        public string Geometry { get; set; }
        public List<Leg> Legs { get; set; }
        public string Restrictions { get; set; }
        public int Weight { get; set; }
        public string Weight_name { get; set; }
    }
}
