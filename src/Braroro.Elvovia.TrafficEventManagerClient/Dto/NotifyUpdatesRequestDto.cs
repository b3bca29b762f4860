/*
 * Lists the event codes whose updates a notification concerns.
 */
using System.Collections.Generic;

namespace TrafficEventManagerClient.Dto
{
    public class NotifyUpdatesRequestDto
    {
        public IEnumerable<string> EventCodes { get; set; }
    }
}
