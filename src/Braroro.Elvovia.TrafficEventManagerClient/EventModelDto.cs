/*
 * Describes an event model to create, through public fields covering type, severity, point
 * coordinates, arcs and address parts.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class EventModelDto
    {
        public int eventTypeId;
        public int eventSubtypeId;
        public int situationId;
        public string scnName;
        public int id_evtModel;
        public short severity;
        public string notes;
        public int locationType;
        public float? x;

        public float? y;

        public int? arcId;

        public IEnumerable<EventModelArcDto> arcs;

        public int? Cid;
        public int? TabCd;
        public int? RoadLcd;
        public short? Direction;
        public int? PriPointLcd;
        public float? PriDistance;
        public int? SecPointLcd;
        public float? SecDistance;
        public string mpkGeocode;
        public string mpkCountryCode;
        public string mpkPlace;
        public string mpkPostCode;
        public string mpkRegion;
        public string mpkStreetName;
        public string mpkHouseNumber;
        public string streetName = string.Empty;
        public bool onBothDir;

        /// <summary>
        /// Every instance starts with an empty arcs list and severity 5. The other numeric fields
        /// start at 0 or null, and streetName starts empty.
        /// </summary>
        public EventModelDto()
        {
            arcs = new List<EventModelArcDto>();
            severity = 5;
        }
    }
}
