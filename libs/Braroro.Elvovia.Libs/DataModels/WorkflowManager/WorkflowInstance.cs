/*
 * A running workflow with its source, owner, priority, deduplication key and optional area, plus
 * its tasks.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    public class WorkflowInstance
    {
        public int WorkflowInstanceId { get; set; }

        public int WorkflowTemplateId { get; set; }

        public DateTime NotificationTime { get; set; }

        public int OwnerId { get; set; }

        public int SourceTypeId { get; set; }

        public string SourceId { get; set; }

        public string SourceDescription { get; set; }

        public int PriorityLevelId { get; set; }

        public string DeduplicationKey { get; set; }

        public int? AreaId { get; set; }

        /// <summary>
        /// Starts as an empty list. InstantiateWorkflow inserts every item and fills in their ids,
        /// and GetWorkflowInstances replaces the list with the stored tasks.
        /// </summary>
        public List<TaskInstance> Tasks { get; set; } = new List<TaskInstance>();
    }
}
