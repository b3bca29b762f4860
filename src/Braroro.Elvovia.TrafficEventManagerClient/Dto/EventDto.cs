/*
 * Carries a flat traffic event record between the client and its callers. The first group of
 * properties gets CLR defaults (0, false, null, DateTime.MinValue), while the second group sets
 * explicit defaults.
 */
using System;

namespace TrafficEventManagerClient.Dto
{
    public class EventDto
    {
        public int Reliability { get; set; }
        public DateTime InputTime { get; set; }
        public bool Readonly { get; set; }
        public string MergedInto { get; set; }
        public string ClassSeverity { get; set; }
        public int Scheduled { get; set; }
        public string IconNameSmall { get; set; }
        public int EventThirdPartyAgencyId { get; set; }
        public int? VmsEventId { get; set; }
        public string EventThirdPartyAgencyName { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? StopTime { get; set; }
        public DateTime? PlannedStopTime { get; set; }
        public int Published { get; set; }
        public string IconName { get; set; }
        public string StreetName { get; set; }
        public string EventArea { get; set; }
        public int? CreatorUserId { get; set; }
        public int? ValidatorUserId { get; set; }
        public int? AssigneeUserId { get; set; }
        public int Archived { get; set; }
        public int Simulated { get; set; }
        public int Predicted { get; set; }
        public int Priority { get; set; }
        public int Expired { get; set; }
        public int? EventImpactId { get; set; }
        public bool IsUntrusted { get; set; }

        /// <summary>
        /// Numeric ids, codes and coordinates start at -1 and strings start empty, so an unset
        /// value reads as -1 or "" rather than 0 or null.
        /// </summary>
        public int EventInstanceId { get; set; } = -1;
        public string EventCode { get; set; } = string.Empty;
        public string EventTitle { get; set; } = string.Empty;
        /// <summary>
        /// The default is evaluated per instance at construction, in local time, so each new object
        /// carries its own creation moment.
        /// </summary>
        public DateTime UpdateTime { get; set; } = DateTime.Now;
        public int Severity { get; set; } = -1;
        public string Source { get; set; } = string.Empty;
        /// <summary>
        /// Status defaults to 'A', and Valid, Visible and EventID default to 1, unlike the -1 used
        /// for the ids above.
        /// </summary>
        public char Status { get; set; } = 'A';
        public int Valid { get; set; } = 1;
        public double X { get; set; } = -1;
        public double Y { get; set; } = -1;
        public int TypeId { get; set; } = -1;
        public string TypeDescription { get; set; } = string.Empty;
        public int SubTypeId { get; set; } = -1;
        public string SubTypeDescription { get; set; } = string.Empty;
        public string CreatorUsername { get; set; } = string.Empty;
        public string CreatorRealname { get; set; } = string.Empty;
        public string ValidatorUsername { get; set; } = string.Empty;
        public string AssigneeUsername { get; set; } = string.Empty;
        public string AssigneeRealname { get; set; } = string.Empty;
        /// <summary>
        /// Although nullable, SituationId starts at -1 rather than null, so a null value only
        /// appears when it is set explicitly.
        /// </summary>
        public int? SituationId { get; set; } = -1;
        public int Visible { get; set; } = 1;
        public int EventID { get; set; } = 1;
        public string SupplierCode { get; set; } = string.Empty;
        /// <summary>
        /// A new instance is geometry-located with X and Y at -1 until real coordinates are
        /// assigned.
        /// </summary>
        public LocationType LocationType { get; set; } = LocationType.Geometry;
        public string Srs { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string RoadType { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public string LinkedEventCode { get; set; } = string.Empty;
        public string Attributes { get; set; } = string.Empty;
        public string AttachmentsTempDir { get; set; } = string.Empty;
    }
}
