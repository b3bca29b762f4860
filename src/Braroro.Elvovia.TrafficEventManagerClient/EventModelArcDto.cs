/*
 * Identifies an arc of an event model by nullable id, direction and order.
 */
namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class EventModelArcDto
    {
        public int? arcId;

        public int? direction;

        public int? arcOrder;
    }
}
