using System;
using System.Linq;

namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    /// <summary>
    /// One entry of the workflow/task log: a request, answer or timeout on a workflow or one of
    /// its tasks. The Get methods fill this entry and return it.
    /// </summary>
    public class LogWorkflowTaskInstances
    {
        public int WorkflowInstanceId { get; set; }

        /// <summary>
        /// Null for an entry about the whole workflow.
        /// </summary>
        public int? TaskInstanceId { get; set; }

        /// <summary>
        /// The task's assignee, or the workflow's owner, when the entry was written.
        /// </summary>
        public int UserId { get; set; }

        public int? RequestingUserId { get; set; }

        public int? NewUserId { get; set; }

        public DateTime? RequestTimestamp { get; set; }

        public DateTime? ActionTimestamp { get; set; }

        /// <summary>
        /// 1 for an accepted request, 0 for a rejected one.
        /// </summary>
        public int? Accepted { get; set; }

        public string TimeoutType { get; set; }

        public LogWorkflowTaskInstances GetLogInstance(int? taskInstanceId, WorkflowInstance workflowInstance, int? requestingUserId, int? newUserId, DateTime? requestTimestamp, DateTime? actionTimestamp = null, int? accepted = null, string timeoutType = null)
        {
            var task = workflowInstance.Tasks.FirstOrDefault(t => t.TaskInstanceId == taskInstanceId);
            return this.Fill(workflowInstance.WorkflowInstanceId, taskInstanceId, task?.AssigneeId ?? workflowInstance.OwnerId, requestingUserId, newUserId, requestTimestamp, actionTimestamp, accepted, timeoutType);
        }

        public LogWorkflowTaskInstances GetLogTaskInstances(TaskInstance task, int? requestingUserId, int? newUserId, DateTime? requestTimestamp, DateTime? actionTimestamp, int? accepted, string timeoutType)
        {
            return this.Fill(task.WorkflowInstanceId, task.TaskInstanceId, task.AssigneeId, requestingUserId, newUserId, requestTimestamp, actionTimestamp, accepted, timeoutType);
        }

        public LogWorkflowTaskInstances GetLogWorkflowInstances(int workflowInstanceId, int userId, int? requestingUserId, int? newUserId, DateTime? requestTimestamp, DateTime? actionTimestamp, int? accepted, string timeoutType)
        {
            return this.Fill(workflowInstanceId, null, userId, requestingUserId, newUserId, requestTimestamp, actionTimestamp, accepted, timeoutType);
        }

        private LogWorkflowTaskInstances Fill(int workflowInstanceId, int? taskInstanceId, int userId, int? requestingUserId, int? newUserId, DateTime? requestTimestamp, DateTime? actionTimestamp, int? accepted, string timeoutType)
        {
            this.WorkflowInstanceId = workflowInstanceId;
            this.TaskInstanceId = taskInstanceId;
            this.UserId = userId;
            this.RequestingUserId = requestingUserId;
            this.NewUserId = newUserId;
            this.RequestTimestamp = requestTimestamp;
            this.ActionTimestamp = actionTimestamp;
            this.Accepted = accepted;
            this.TimeoutType = timeoutType;
            return this;
        }
    }
}
