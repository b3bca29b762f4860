/*
 * Stores and queries workflows, their tasks, user availability, device positions and audit logs in
 * PostgreSQL through Dapper. Each call opens its own connection from the stored connection string,
 * so no other state is kept between calls. Queries return materialized lists. Writes go through
 * Execute, which counts a write as successful when at least one row changed. Only
 * InstantiateWorkflow uses a transaction and catches errors. Times that are written or compared
 * come from Clock.Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.EntityModels;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;
using Dapper;
using Newtonsoft.Json;
using Npgsql;

namespace Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager
{
    /// <summary>
    /// Workflow agent over the PostgreSQL tables of DataLayer/schema.sql.
    /// </summary>
    public class WorkflowManagerAgent : IWorkflowManagerAgent
    {
        /// <summary>
        /// These columns fill WorkflowInstance; the underscore mapping turns source_description
        /// into SourceDescription. Tasks stays empty until it is loaded separately.
        /// </summary>
        private const string WorkflowColumns =
            "w.workflow_instance_id, w.workflow_template_id, w.notification_time, w.owner_id, w.source_type_id, w.source_id, " +
            "w.source_description, w.priority_level_id, w.deduplication_key, w.area_id";

        /// <summary>
        /// Task columns, with task_name taken from the template task. They are only valid together
        /// with TaskTables, which defines the t, tt and w aliases.
        /// </summary>
        private const string TaskColumns =
            "t.task_instance_id, t.workflow_instance_id, t.task_id, t.action_id, tt.task_name, t.details, t.skills_required, " +
            "t.action_url, t.assignee_id, t.notification_time, t.start_time, t.note";

        /// <summary>
        /// These are inner joins, so a task whose template task or workflow row is missing is left
        /// out.
        /// </summary>
        private const string TaskTables =
            "task_instance t JOIN workflow_template_task tt ON tt.task_id = t.task_id JOIN workflow_instance w ON w.workflow_instance_id = t.workflow_instance_id";

        private readonly string connectionString;

        static WorkflowManagerAgent()
        {
            // This is a process-wide Dapper setting, applied before the first query, so snake_case
            // columns fill PascalCase properties. It affects every Dapper user in the process.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        public WorkflowManagerAgent(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// EXISTS always yields one row. A null key never matches, so it returns false.
        /// </summary>
        public bool ExistWorkflow(string deduplicationKey)
        {
            using var connection = this.Connect();
            return connection.ExecuteScalar<bool>("SELECT EXISTS (SELECT 1 FROM workflow_instance WHERE deduplication_key = @deduplicationKey)", new { deduplicationKey });
        }

        public IEnumerable<WorkflowTemplate> GetWorkflowTemplates(int typeCode, int subTypeCode)
        {
            using var connection = this.Connect();
            var templates = connection.Query<WorkflowTemplate>(
                "SELECT workflow_template_id, priority_level_id FROM workflow_template WHERE type_code = @typeCode AND subtype_code = @subTypeCode ORDER BY workflow_template_id",
                new { typeCode, subTypeCode }).ToList();
            // Runs one query per template. The template itself is the parameter object, so
            // @WorkflowTemplateId is bound from its property. task_id fills TaskID because Dapper
            // matches names without regard to case.
            foreach (var template in templates)
            {
                template.Tasks = connection.Query<WorkflowTemplateTask>(
                    "SELECT task_id, action_id, details, skills_required, url FROM workflow_template_task WHERE workflow_template_id = @WorkflowTemplateId ORDER BY task_id",
                    template).ToList();
            }

            return templates;
        }

        /// <summary>
        /// The ids in tasks are compared with workflow_template_id using ANY over an array. Dapper
        /// fills the tuple by column position, so the select order must stay id, key, value. An
        /// empty input gives an empty lookup, and an id with no rows gives an empty group.
        /// </summary>
        public ILookup<int, Parameter> GetTemplateParameters(IEnumerable<int> tasks)
        {
            using var connection = this.Connect();
            return connection.Query<(int TemplateId, string Key, string Value)>(
                    "SELECT workflow_template_id, key, value FROM workflow_template_parameter WHERE workflow_template_id = ANY(@ids)",
                    new { ids = tasks.ToArray() })
                .ToLookup(p => p.TemplateId, p => new Parameter(p.Key, p.Value));
        }

        /// <summary>
        /// Returns the linked user with the lowest priority, then the lowest id. It leaves out the
        /// excluded user and anyone whose status is unavailable or offline; a user with no status
        /// row counts as available. The expiry time is not checked. The result is null when nobody
        /// qualifies, including when areaId is null, since area_id = NULL never holds. Example: a
        /// priority 0 user who is unavailable and a priority 1 user with no status row gives the
        /// priority 1 user.
        /// </summary>
        public int? GetPossibleOwnerId(int? areaId, int workflowTemplateId, int? excludedUserId = null)
        {
            using var connection = this.Connect();
            return connection.QueryFirstOrDefault<int?>(
                @"SELECT l.user_id FROM user_area_template l LEFT JOIN user_status s ON s.user_id = l.user_id
                  WHERE l.area_id = @areaId AND l.workflow_template_id = @workflowTemplateId
                    AND (@excludedUserId IS NULL OR l.user_id <> @excludedUserId)
                    AND (s.user_status_id IS NULL OR s.user_status_id NOT IN (@unavailable, @offline))
                  ORDER BY l.priority, l.user_id LIMIT 1",
                new { areaId, workflowTemplateId, excludedUserId, unavailable = (int)UserStatusEnum.Unavailable, offline = (int)UserStatusEnum.Offline });
        }

        /// <summary>
        /// Inserts the workflow, then each task with the new workflow id, all in one transaction,
        /// and writes the generated ids into the passed objects. On any error it logs and returns
        /// false. Leaving the using block without Commit rolls everything back, but ids already
        /// written into the objects stay.
        /// </summary>
        public bool InstantiateWorkflow(WorkflowInstance workflowInstance)
        {
            try
            {
                using var connection = this.Connect();
                // BeginTransaction needs an open connection.
                connection.Open();
                using var transaction = connection.BeginTransaction();
                workflowInstance.WorkflowInstanceId = connection.ExecuteScalar<int>(
                    @"INSERT INTO workflow_instance (workflow_template_id, notification_time, owner_id, source_type_id, source_id, source_description, priority_level_id, deduplication_key, area_id)
                      VALUES (@WorkflowTemplateId, @NotificationTime, @OwnerId, @SourceTypeId, @SourceId, @SourceDescription, @PriorityLevelId, @DeduplicationKey, @AreaId)
                      RETURNING workflow_instance_id",
                    workflowInstance, transaction);
                foreach (var task in workflowInstance.Tasks)
                {
                    task.WorkflowInstanceId = workflowInstance.WorkflowInstanceId;
                    task.TaskInstanceId = connection.ExecuteScalar<int>(
                        @"INSERT INTO task_instance (workflow_instance_id, task_id, action_id, details, skills_required, action_url, assignee_id, notification_time, start_time)
                          VALUES (@WorkflowInstanceId, @TaskId, @ActionId, @Details, @SkillsRequired, @ActionUrl, @AssigneeId, @NotificationTime, @StartTime)
                          RETURNING task_instance_id",
                        task, transaction);
                }

                transaction.Commit();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error storing a workflow instance");
                return false;
            }
        }

        /// <summary>
        /// Null filters are ignored, so calling with no arguments returns every workflow. A task id
        /// returns only the workflow that holds that task. Tasks are then loaded with one query per
        /// workflow, in id order.
        /// </summary>
        public IEnumerable<WorkflowInstance> GetWorkflowInstances(int? workflowInstanceId = null, int? taskInstanceId = null)
        {
            using var connection = this.Connect();
            var workflows = connection.Query<WorkflowInstance>(
                $@"SELECT {WorkflowColumns} FROM workflow_instance w
                   WHERE (@workflowInstanceId IS NULL OR w.workflow_instance_id = @workflowInstanceId)
                     AND (@taskInstanceId IS NULL OR w.workflow_instance_id IN (SELECT workflow_instance_id FROM task_instance WHERE task_instance_id = @taskInstanceId))
                   ORDER BY w.workflow_instance_id",
                new { workflowInstanceId, taskInstanceId }).ToList();
            foreach (var workflow in workflows)
            {
                workflow.Tasks = connection.Query<TaskInstance>(
                    $"SELECT {TaskColumns} FROM {TaskTables} WHERE t.workflow_instance_id = @WorkflowInstanceId ORDER BY t.task_instance_id",
                    workflow).ToList();
            }

            return workflows;
        }

        public IEnumerable<NearestCamera> GetNearestCameras(double latitude, double longitude, int count)
        {
            return this.Nearest<NearestCamera>("camera_id", "camera", latitude, longitude, count);
        }

        public IEnumerable<NearestTlc> GetNearestTLCS(double latitude, double longitude, int count)
        {
            return this.Nearest<NearestTlc>("controller_id", "traffic_light_controller", latitude, longitude, count);
        }

        public IEnumerable<NearestVms> GetNearestVMS(double latitude, double longitude, int count)
        {
            // Panels also return their coordinates, which fill NearestVms.Latitude and Longitude.
            return this.Nearest<NearestVms>("panel_id, latitude, longitude", "vms", latitude, longitude, count);
        }

        /// <summary>
        /// Returns all corridors that list the panel, lowest id first, or an empty list when there
        /// are none.
        /// </summary>
        public IEnumerable<int> GetCorridorId(int panelId)
        {
            using var connection = this.Connect();
            return connection.Query<int>("SELECT corridor_id FROM corridor_panel WHERE panel_id = @panelId ORDER BY corridor_id", new { panelId }).ToList();
        }

        /// <summary>
        /// Sets skipped, end time and note without checking for an earlier end, so a repeated call
        /// overwrites them. Returns false for an unknown id.
        /// </summary>
        public bool SkipTask(int taskInstanceId, string note)
        {
            return this.Execute(
                "UPDATE task_instance SET skipped = true, end_time = @now, note = @note WHERE task_instance_id = @taskInstanceId",
                new { taskInstanceId, note, now = Clock.Now });
        }

        /// <summary>
        /// The start_time IS NULL guard keeps the first start time and makes repeated calls return
        /// false.
        /// </summary>
        public bool StartTask(int taskInstanceId)
        {
            return this.Execute(
                "UPDATE task_instance SET start_time = @now WHERE task_instance_id = @taskInstanceId AND start_time IS NULL",
                new { taskInstanceId, now = Clock.Now });
        }

        /// <summary>
        /// The update is unconditional, so a second close overwrites the end time, result and note.
        /// </summary>
        public bool CloseTask(int taskInstanceId, int resultId, string note)
        {
            return this.Execute(
                "UPDATE task_instance SET end_time = @now, result_id = @resultId, note = @note WHERE task_instance_id = @taskInstanceId",
                new { taskInstanceId, resultId, note, now = Clock.Now });
        }

        public bool SaveTaskNote(TaskInstance taskInstance)
        {
            return this.Execute("UPDATE task_instance SET note = @Note WHERE task_instance_id = @TaskInstanceId", taskInstance);
        }

        /// <summary>
        /// A task id takes precedence: only that task's assignee changes and workflowInstanceId is
        /// ignored. Otherwise the workflow owner changes. When both ids are null, nothing matches
        /// and it returns false.
        /// </summary>
        public bool UpdateAssignee(int? taskInstanceId, int? workflowInstanceId, int userId)
        {
            return taskInstanceId != null
                ? this.Execute("UPDATE task_instance SET assignee_id = @userId WHERE task_instance_id = @taskInstanceId", new { taskInstanceId, userId })
                : this.Execute("UPDATE workflow_instance SET owner_id = @userId WHERE workflow_instance_id = @workflowInstanceId", new { workflowInstanceId, userId });
        }

        /// <summary>
        /// With terminateUnavailability, only a user who is currently unavailable gets the new
        /// status and an expiry of now plus expiredTime minutes. Any other user is left untouched
        /// and false is returned. Otherwise the row is inserted, or updated by user_id. PostgreSQL
        /// allows that only with a unique index or constraint on user_id.
        /// </summary>
        public bool SetUserStatus(int userId, int userStatusId, int expiredTime, bool addExpirationMinutes, bool terminateUnavailability)
        {
            var parameters = new { userId, userStatusId, expiredTime, addExpirationMinutes, now = Clock.Now, unavailable = (int)UserStatusEnum.Unavailable };
            if (terminateUnavailability)
            {
                return this.Execute(
                    @"UPDATE user_status SET user_status_id = @userStatusId, expiration_time = @now + @expiredTime * interval '1 minute'
                      WHERE user_id = @userId AND user_status_id = @unavailable",
                    parameters);
            }

            // On conflict, addExpirationMinutes extends the old expiry instead of restarting from
            // now, with a null expiry counting as now. On a first insert the flag has no effect.
            // Example: an expiry 10 minutes ahead and expiredTime 30 gives 40 minutes ahead with
            // the flag and 30 without.
            return this.Execute(
                @"INSERT INTO user_status (user_id, user_status_id, expiration_time) VALUES (@userId, @userStatusId, @now + @expiredTime * interval '1 minute')
                  ON CONFLICT (user_id) DO UPDATE SET user_status_id = EXCLUDED.user_status_id,
                    expiration_time = CASE WHEN @addExpirationMinutes THEN COALESCE(user_status.expiration_time, @now) + @expiredTime * interval '1 minute'
                                           ELSE EXCLUDED.expiration_time END",
                parameters);
        }

        /// <summary>
        /// Returns users past their expiry who are not yet offline; a null expiry never matches.
        /// Only UserId is selected, which is all that UpdateUserStatusOffline reads.
        /// </summary>
        public IEnumerable<UserStatus> SelectUserStatusOffline()
        {
            using var connection = this.Connect();
            return connection.Query<UserStatus>(
                "SELECT user_id FROM user_status WHERE expiration_time < @now AND user_status_id <> @offline",
                new { now = Clock.Now, offline = (int)UserStatusEnum.Offline }).ToList();
        }

        /// <summary>
        /// Sets the user offline whatever the current status is. Returns false when the user has no
        /// status row.
        /// </summary>
        public bool UpdateUserStatusOffline(UserStatus userStatus)
        {
            return this.Execute(
                "UPDATE user_status SET user_status_id = @offline WHERE user_id = @UserId",
                new { userStatus.UserId, offline = (int)UserStatusEnum.Offline });
        }

        /// <summary>
        /// A request that is an empty string or null hides the row from
        /// SelectOpenScheduledHTOverRequest.
        /// </summary>
        public bool UpdateScheduleStatusHTOverTask(int taskInstanceId, DateTime scheduledTime, string requestJson)
        {
            return this.Execute(
                "UPDATE task_instance SET scheduled_htover_time = @scheduledTime, scheduled_htover_request = @requestJson WHERE task_instance_id = @taskInstanceId",
                new { taskInstanceId, scheduledTime, requestJson });
        }

        public bool UpdateScheduleStatusHTOverWorkflow(int workflowInstanceId, DateTime scheduledTime, string requestJson)
        {
            return this.Execute(
                "UPDATE workflow_instance SET scheduled_htover_time = @scheduledTime, scheduled_htover_request = @requestJson WHERE workflow_instance_id = @workflowInstanceId",
                new { workflowInstanceId, scheduledTime, requestJson });
        }

        /// <summary>
        /// The alias names the single column for both halves of the union. PostgreSQL lowercases
        /// the unquoted alias, and Dapper matches names without regard to case. UNION ALL keeps
        /// duplicate requests.
        /// </summary>
        public IEnumerable<OpenScheduledHTOverRequest> SelectOpenScheduledHTOverRequest()
        {
            using var connection = this.Connect();
            return connection.Query<OpenScheduledHTOverRequest>(
                @"SELECT scheduled_htover_request AS ScheduledHTOverRequestJSON FROM task_instance WHERE scheduled_htover_request <> ''
                  UNION ALL
                  SELECT scheduled_htover_request FROM workflow_instance WHERE scheduled_htover_request <> ''").ToList();
        }

        /// <summary>
        /// Parameters are stored as JSON text from Json.NET. A null list becomes the text null.
        /// </summary>
        public bool LogUserAction(int userId, string functionCode, string actionType, string actionName, List<Parameter> parameters)
        {
            return this.Execute(
                @"INSERT INTO user_action_log (user_id, function_code, action_type, action_name, parameters, action_time)
                  VALUES (@userId, @functionCode, @actionType, @actionName, @parameters, @now)",
                new { userId, functionCode, actionType, actionName, parameters = JsonConvert.SerializeObject(parameters), now = Clock.Now });
        }

        public bool LogWorkflowTaskInstances(LogWorkflowTaskInstances log)
        {
            return this.Execute(
                @"INSERT INTO workflow_task_log (workflow_instance_id, task_instance_id, user_id, requesting_user_id, new_user_id, request_timestamp, action_timestamp, accepted, timeout_type)
                  VALUES (@WorkflowInstanceId, @TaskInstanceId, @UserId, @RequestingUserId, @NewUserId, @RequestTimestamp, @ActionTimestamp, @Accepted, @TimeoutType)",
                log);
        }

        /// <summary>
        /// Returns open tasks whose workflow notification time plus the template task's
        /// completion_minutes lies before now. Example: a workflow notified 30 minutes ago with 20
        /// completion minutes is listed; with 40 it is not. A null completion_minutes never
        /// matches.
        /// </summary>
        public IEnumerable<TaskInstance> GetTimeoutTasks()
        {
            using var connection = this.Connect();
            return connection.Query<TaskInstance>(
                $"SELECT {TaskColumns} FROM {TaskTables} WHERE t.end_time IS NULL AND w.notification_time + tt.completion_minutes * interval '1 minute' < @now",
                new { now = Clock.Now }).ToList();
        }

        /// <summary>
        /// Same rule using reaction_minutes, limited to tasks neither started nor ended, so
        /// StartTask takes a task off this list.
        /// </summary>
        public IEnumerable<TaskInstance> GetReactionTimeoutTasks()
        {
            using var connection = this.Connect();
            return connection.Query<TaskInstance>(
                $"SELECT {TaskColumns} FROM {TaskTables} WHERE t.start_time IS NULL AND t.end_time IS NULL AND w.notification_time + tt.reaction_minutes * interval '1 minute' < @now",
                new { now = Clock.Now }).ToList();
        }

        /// <summary>
        /// Returns workflows past their template's completion_minutes that still have an open task;
        /// a workflow with no tasks never appears. Tasks are not loaded, so each Tasks list is
        /// empty.
        /// </summary>
        public IEnumerable<WorkflowInstance> GetTimeoutWorkflows()
        {
            using var connection = this.Connect();
            return connection.Query<WorkflowInstance>(
                $@"SELECT {WorkflowColumns} FROM workflow_instance w JOIN workflow_template wt ON wt.workflow_template_id = w.workflow_template_id
                   WHERE w.notification_time + wt.completion_minutes * interval '1 minute' < @now
                     AND EXISTS (SELECT 1 FROM task_instance t WHERE t.workflow_instance_id = w.workflow_instance_id AND t.end_time IS NULL)",
                new { now = Clock.Now }).ToList();
        }

        private NpgsqlConnection Connect() => new NpgsqlConnection(this.connectionString);

        private bool Execute(string sql, object parameters)
        {
            using var connection = this.Connect();
            // Errors are not caught and reach the caller. An update that matches no row returns
            // false.
            return connection.Execute(sql, parameters) > 0;
        }

        /// <summary>
        /// Rows of the device table nearest to the point, nearest first.
        /// </summary>
        private IEnumerable<T> Nearest<T>(string columns, string table, double latitude, double longitude, int count)
        {
            using var connection = this.Connect();
            // Ranks by squared distance in degrees, with the longitude difference scaled by the
            // cosine of the query latitude. Example: at latitude 60 the cosine is 0.5, so 0.002
            // degrees east ranks like 0.001 north. The columns and table arguments are pasted into
            // the SQL text, so only fixed names from this class may be passed. Equal distances
            // come back in no set order.
            return connection.Query<T>(
                $@"SELECT {columns} FROM {table}
                   ORDER BY power(latitude - @latitude, 2) + power((longitude - @longitude) * cos(radians(@latitude)), 2) LIMIT @count",
                new { latitude, longitude, count }).ToList();
        }
    }
}
