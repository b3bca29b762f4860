using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;

namespace Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager
{
    public interface IWorkflowManagerAgent
    {
        bool ExistWorkflow(string deduplicationKey);

        IEnumerable<WorkflowTemplate> GetWorkflowTemplates(int typeCode, int subTypeCode);

        /// <summary>
        /// The parameters of each of the given workflow templates, by template id.
        /// </summary>
        ILookup<int, Parameter> GetTemplateParameters(IEnumerable<int> tasks);

        /// <summary>
        /// The user linked to the area and template with the best priority whose status is not
        /// Unavailable or Offline, other than the excluded user; null when there is none.
        /// </summary>
        int? GetPossibleOwnerId(int? areaId, int workflowTemplateId, int? excludedUserId = null);

        /// <summary>
        /// Stores the workflow and its tasks, filling their ids; false when it could not.
        /// </summary>
        bool InstantiateWorkflow(WorkflowInstance workflowInstance);

        /// <summary>
        /// Workflows with their tasks, narrowed to the given workflow and to the one holding the
        /// given task.
        /// </summary>
        IEnumerable<WorkflowInstance> GetWorkflowInstances(int? workflowInstanceId = null, int? taskInstanceId = null);

        IEnumerable<NearestCamera> GetNearestCameras(double latitude, double longitude, int count);

        IEnumerable<NearestTlc> GetNearestTLCS(double latitude, double longitude, int count);

        IEnumerable<NearestVms> GetNearestVMS(double latitude, double longitude, int count);

        IEnumerable<int> GetCorridorId(int panelId);

        bool SkipTask(int taskInstanceId, string note);

        bool StartTask(int taskInstanceId);

        bool CloseTask(int taskInstanceId, int resultId, string note);

        bool SaveTaskNote(TaskInstance taskInstance);

        /// <summary>
        /// Gives the task, or the workflow when no task is given, to the user.
        /// </summary>
        bool UpdateAssignee(int? taskInstanceId, int? workflowInstanceId, int userId);

        /// <summary>
        /// Sets the status, expiring expiredTime minutes from now or, with addExpirationMinutes,
        /// from the current expiry. With terminateUnavailability it only ends an Unavailable
        /// status.
        /// </summary>
        bool SetUserStatus(int userId, int userStatusId, int expiredTime, bool addExpirationMinutes, bool terminateUnavailability);

        /// <summary>
        /// Users whose status has expired and who are not Offline yet.
        /// </summary>
        IEnumerable<UserStatus> SelectUserStatusOffline();

        bool UpdateUserStatusOffline(UserStatus userStatus);

        bool UpdateScheduleStatusHTOverTask(int taskInstanceId, DateTime scheduledTime, string requestJson);

        bool UpdateScheduleStatusHTOverWorkflow(int workflowInstanceId, DateTime scheduledTime, string requestJson);

        IEnumerable<OpenScheduledHTOverRequest> SelectOpenScheduledHTOverRequest();

        bool LogUserAction(int userId, string functionCode, string actionType, string actionName, List<Parameter> parameters);

        bool LogWorkflowTaskInstances(LogWorkflowTaskInstances log);

        /// <summary>
        /// Open tasks past their template's completion minutes.
        /// </summary>
        IEnumerable<TaskInstance> GetTimeoutTasks();

        /// <summary>
        /// Tasks not started within their template's reaction minutes.
        /// </summary>
        IEnumerable<TaskInstance> GetReactionTimeoutTasks();

        /// <summary>
        /// Workflows with open tasks past their template's completion minutes.
        /// </summary>
        IEnumerable<WorkflowInstance> GetTimeoutWorkflows();
    }
}
