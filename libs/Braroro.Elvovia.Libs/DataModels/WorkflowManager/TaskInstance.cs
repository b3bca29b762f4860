/*
 * One task of a running workflow as read from or written to the database, linked to its workflow
 * by WorkflowInstanceId.
 */
using System;

namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    public class TaskInstance
    {
        public int TaskInstanceId { get; set; }

        public int WorkflowInstanceId { get; set; }

        /// <summary>
        /// The template task this instance was made from; TaskName comes from it.
        /// </summary>
        public int TaskId { get; set; }

        public int ActionId { get; set; }

        public string TaskName { get; set; }

        public string Details { get; set; }

        public string SkillsRequired { get; set; }

        public string ActionUrl { get; set; }

        public int AssigneeId { get; set; }

        /// <summary>
        /// Null when the time is not set. StartTime stays null until StartTask sets it.
        /// </summary>
        public DateTime? NotificationTime { get; set; }

        public DateTime? StartTime { get; set; }

        public string Note { get; set; }
    }
}
