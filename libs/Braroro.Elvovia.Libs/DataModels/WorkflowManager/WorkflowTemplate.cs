/*
 * A workflow template with its priority and the ordered tasks read alongside it.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    public class WorkflowTemplate
    {
        public int WorkflowTemplateId { get; set; }

        public int PriorityLevelId { get; set; }

        public List<WorkflowTemplateTask> Tasks { get; set; } = new List<WorkflowTemplateTask>();
    }

    public class WorkflowTemplateTask
    {
        /// <summary>
        /// These are spelled TaskID and ActionID, unlike in TaskInstance. Dapper's case-insensitive
        /// matching still fills them from task_id and action_id.
        /// </summary>
        public int TaskID { get; set; }

        public int ActionID { get; set; }

        public string Details { get; set; }

        public string SkillsRequired { get; set; }

        /// <summary>
        /// Action URL of the task; may hold {{KEY}} placeholders.
        /// </summary>
        public string Url { get; set; }
    }
}
