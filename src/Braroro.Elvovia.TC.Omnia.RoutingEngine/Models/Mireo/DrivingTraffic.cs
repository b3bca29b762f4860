/*
 * Top-level routing reply. The controller reads only Routes, choosing the entry with the smallest
 * Duration.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models.Mireo
{
    public class DrivingTraffic
    {
        public string Code { get; set; }
        public List<Route> Routes { get; set; }
        public List<Waypoint> Waypoints { get; set; }
        public Guid Uuid { get; set; }
    }
}
