/*
 * Gathers the filters for an event search along with a per-instance request id.
 */
using System;
using System.Collections.Generic;

namespace TrafficEventManagerClient.Dto
{
    public class EvtQuery
    {
        /// <summary>
        /// EventCodes and the string filters default to null, and every boolean flag defaults to
        /// false.
        /// </summary>
        public List<string> EventCodes { get; set; }
        public string Language { get; set; }
        public string CreatorUserName { get; set; }
        public string ValidatorUserName { get; set; }
        public string AssigneeUserName { get; set; }
        public string IsuUserName { get; set; }
        public bool OnlyCurrent { get; set; } = false;
        public bool OnlyNotMerged { get; set; } = false;
        public bool OnlyMerged { get; set; } = false;
        public bool OnlyNotAssigned { get; set; }
        public bool OnlyActive { get; set; } = false;
        public bool SelectOnlyCodeInstance { get; set; } = false;
        public string Source { get; set; }
        public string Geometry { get; set; }
        public bool IncludeUntrusted { get; set; } = false;
        /// <summary>
        /// Each new query takes the first 10 characters of a fresh GUID in its default hyphenated
        /// form. That form has 8 hex digits and then a hyphen, so the id always contains exactly
        /// one hyphen, at index 8.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString().Substring(0, 10);
    }
}
