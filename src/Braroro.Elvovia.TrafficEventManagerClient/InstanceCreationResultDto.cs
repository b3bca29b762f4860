/*
 * Reports whether an event instance was created, with its optional id and event code.
 */
namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class InstanceCreationResultDto
    {
        public decimal? InstanceId { get; set; }
        public bool IsSuccess { get; set; }
        public string EventCode { get; set; }
    }
}
