/*
 * Describes one arc of an event by id, name and a lanes string.
 */
namespace TrafficEventManagerClient.Dto
{
    public class EventDtoArcs
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Lanes { get; set; }
    }
}
