/*
 * Per-leg annotation arrays kept as untyped lists. With System.Text.Json, their elements
 * deserialize as JsonElement values.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models.Mireo
{
    public class Annotations
    {
        public List<object> Congestion { get; set; }
        public List<object> Distance { get; set; }
        public List<object> Duration { get; set; }
        public List<object> Speed { get; set; }
    }
}
