/*
 * Carries one reported situation: its sender, time, type and subtype codes, key/value parameters,
 * the users and areas it concerns, and a key for spotting repeats.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.Notifications
{
    public class SituationMessage
    {
        public Sender Sender { get; set; }

        public DateTime SituationTime { get; set; }

        public int TypeCode { get; set; }

        public int SubTypeCode { get; set; }

        /// <summary>
        /// These lists start empty and are null only if set to null.
        /// </summary>
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        /// <summary>
        /// Users the message is addressed to.
        /// </summary>
        public List<int> UsersId { get; set; } = new List<int>();

        public List<int> AreasId { get; set; } = new List<int>();

        public string DeduplicationKey { get; set; }
    }
}
