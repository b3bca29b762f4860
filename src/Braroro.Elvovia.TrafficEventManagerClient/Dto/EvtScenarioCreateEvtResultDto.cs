/*
 * Returns the event code produced by a scenario-based event creation.
 */
namespace TrafficEventManagerClient.Dto
{
    public class EvtScenarioCreateEvtResultDto
    {
        public string EventCode { get; set; }
    }
}
