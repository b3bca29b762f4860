/*
 * A reply waypoint: a name plus a numeric Location array whose length the code does not fix.
 */
namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models.Mireo
{
    public class Waypoint
    {
        public string Name { get; set; }
        public double[] Location { get; set; }
    }
}
