/*
 * Wraps a batch of events together with a flag marking whether the batch is an update.
 */
using System.Collections.Generic;
using System.Linq;

namespace TrafficEventManagerClient.Dto
{
    public class EventInstancesDto
    {
        /// <summary>
        /// Starts as an empty sequence rather than null, so it can be enumerated safely unless null
        /// is assigned.
        /// </summary>
        public IEnumerable<EventDto> Events { get; set; } = Enumerable.Empty<EventDto>();
        public bool IsUpdate { get; set; }
    }
}
