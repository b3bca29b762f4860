/*
 * Per-leg breakdown of a route, with integer distance and duration. Steps and Summary are taken as
 * plain strings.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models.Mireo
{
    public class Leg
    {
        public Annotations Annotations { get; set; }
        public int Distance { get; set; }
        public int Duration { get; set; }
        public List<string> Steps { get; set; }
        public string Summary { get; set; }
    }
}
