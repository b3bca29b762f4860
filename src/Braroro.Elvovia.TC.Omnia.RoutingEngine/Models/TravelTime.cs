/*
 * Result for one trip: the trip echoed back, Distance null when no route came back, Duration 0
 * then.
 */
namespace Braroro.Elvovia.TC.Omnia.RoutingEngine.Models
{
    public class TravelTime
    {
        public Trip Trip { get; set; }
        public double? Distance { get; set; }
        public double Duration { get; set; }
    }
}
