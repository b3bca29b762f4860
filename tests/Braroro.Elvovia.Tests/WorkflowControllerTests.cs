/*
 * Integration tests that drive the workflow manager's commands and check three results: the
 * boolean the command returns, the rows left in task, workflow and log tables, and the situation
 * messages it sends, each awaited by notification sub type plus one keyed parameter. Every test
 * seeds its own users and template in its own id range (1300s, 1400s and so on), so tests that
 * share the Services collection fixture and its database don't see each other's rows. Within a
 * test the order of commands matters, because later assertions read state left by earlier
 * commands.
 */
using System;
using System.Linq;
using System.Net;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    /// <summary>
    /// Notification sub types are those of WorkflowManager's appsettings.json.
    /// </summary>
    [Collection("Services")]
    public class WorkflowControllerTests
    {
        /// <summary>
        /// Host taken from the shared collection fixture, so every test in the collection talks to
        /// the same running instance.
        /// </summary>
        private readonly WorkflowManagerHost workflowManager;

        public WorkflowControllerTests(Services services)
        {
            this.workflowManager = services.WorkflowManager;
        }

        [Fact]
        public void RequestHandoverAndTakeover_NotifyTheTargetOrStoreTheSchedule()
        {
            Db.Users(1301, 1302, 1303);
            var template = Db.Template(1300, "http://ops");
            // Links both 1301 and 1303 to area 1300, so the takeover without a user further down
            // has exactly one candidate left once requester 1301 is excluded.
            Db.Execute("INSERT INTO user_area_template VALUES (1301, 1300, @template, 0), (1303, 1300, @template, 1)", new { template });
            var tasks = Db.Workflow(template, 1301, 0, 1301, 1301);
            var workflowId = WorkflowOf(tasks[0]);

            Assert.True(this.workflowManager.Command("RequestHandover", new { TaskInstanceId = tasks[0], UserId = 1302, RequestingUserId = 1301, RequestTimestamp = DateTime.Now, Note = "take it", RequestType = 0 }));
            var handover = this.workflowManager.WaitSent(1, "TASKINSTANCEID", tasks[0]);
            Assert.Equal(new[] { 1302 }, handover.UsersId);
            Assert.Equal(("1302", "User 1301", "take it"), (Value(handover, "NEWUSERID"), Value(handover, "REQUESTINGUSERFULLNAME"), Value(handover, "NOTE")));
            // A task-level handover message carries the task id but no workflow id parameter.
            Assert.DoesNotContain(handover.Parameters, p => p.Key == "WORKFLOWINSTANCEID");

            // Without a user, the target is the area's possible owner other than the requester.
            Assert.True(this.workflowManager.Command("RequestTakeover", new { WorkflowInstanceId = workflowId, AreaId = 1300, RequestingUserId = 1301, RequestTimestamp = DateTime.Now, RequestType = 4 }));
            Assert.Equal(new[] { 1303 }, this.workflowManager.WaitSent(5, "WORKFLOWINSTANCEID", workflowId).UsersId);

            // Counts only the handover and the takeover requests, because the failing and
            // scheduled requests below run after this check.
            Assert.Equal(2, Db.Scalar<int>("SELECT count(*) FROM workflow_task_log WHERE workflow_instance_id = @workflowId AND request_timestamp IS NOT NULL", new { workflowId }));
            // Ordered by log id, so the task-level code must come before the workflow-level one.
            Assert.Equal(new[] { "WORKFLOW_TAKEOVER_TASK", "WORKFLOW_TAKEOVER_WORKFLOW" }, Db.Query<string>(
                "SELECT function_code FROM user_action_log WHERE user_id = 1301 AND action_name = 'Request' ORDER BY user_action_log_id"));

            // Has no UserId and names area 1399, which no user is linked to, so no target can be
            // found and the command returns false.
            Assert.False(this.workflowManager.Command("RequestHandover", new { TaskInstanceId = tasks[1], AreaId = 1399, RequestingUserId = 1301, RequestTimestamp = DateTime.Now }));

            // With a ScheduledTime the request is kept on the task row as JSON, and the assertion
            // only checks that the target user id appears in it.
            Assert.True(this.workflowManager.Command("RequestHandover", new { TaskInstanceId = tasks[1], UserId = 1302, RequestingUserId = 1301, RequestTimestamp = DateTime.Now, ScheduledTime = DateTime.Now.AddHours(1) }));
            Assert.Contains("\"UserId\":1302", Db.Scalar<string>("SELECT scheduled_htover_request FROM task_instance WHERE task_instance_id = @id", new { id = tasks[1] }));
        }

        [Fact]
        public void AcceptHandoverAndTakeover_PassTheWorkAndNotifyTheRequester()
        {
            Db.Users(1401, 1402, 1403);
            var tasks = Db.Workflow(Db.Template(1400, "http://ops"), 1401, 0, 1401);
            var workflowId = WorkflowOf(tasks[0]);

            // Accepting moves the task's assignee to NewUserId (1402) and sends the message to the
            // original requester 1401.
            Assert.True(this.workflowManager.Command("AcceptHandover", new { TaskInstanceId = tasks[0], NewUserId = 1402, RequestingUserId = 1401, RequestTimestamp = DateTime.Now }));
            Assert.Equal(1402, Db.Scalar<int>("SELECT assignee_id FROM task_instance WHERE task_instance_id = @id", new { id = tasks[0] }));
            var handover = this.workflowManager.WaitSent(2, "TASKINSTANCEID", tasks[0]);
            Assert.Equal(new[] { 1401 }, handover.UsersId);
            Assert.Equal("User 1402", Value(handover, "NEWUSERFULLNAME"));

            // For a takeover the workflow owner becomes RequestingUserId (1403), not NewUserId,
            // and the message goes to 1403.
            Assert.True(this.workflowManager.Command("AcceptTakeover", new { WorkflowInstanceId = workflowId, NewUserId = 1401, RequestingUserId = 1403, RequestTimestamp = DateTime.Now }));
            Assert.Equal(1403, Db.Scalar<int>("SELECT owner_id FROM workflow_instance WHERE workflow_instance_id = @workflowId", new { workflowId }));
            Assert.Equal(new[] { 1403 }, this.workflowManager.WaitSent(6, "WORKFLOWINSTANCEID", workflowId).UsersId);

            // One accepted row from the task handover and one from the workflow takeover.
            Assert.Equal(2, Db.Scalar<int>("SELECT count(*) FROM workflow_task_log WHERE workflow_instance_id = @workflowId AND accepted = 1", new { workflowId }));
            // A workflow-level command is logged against the workflow's owner.
            Assert.Equal(new[] { "WORKFLOW_TAKEOVER_TASK", "WORKFLOW_TAKEOVER_WORKFLOW" }, Db.Query<string>(
                "SELECT function_code FROM user_action_log WHERE user_id = 1401 AND action_name = 'Accept' ORDER BY user_action_log_id"));
        }

        [Fact]
        public void RejectHandoverAndTakeover_NotifyTheRequesterOfTheirOwnUseCase()
        {
            Db.Users(1501, 1502);
            var tasks = Db.Workflow(Db.Template(1500, "http://ops"), 1501, 0, 1501, 1501);

            // Neither command carries a timestamp, and each is still expected to succeed.
            Assert.True(this.workflowManager.Command("RejectHandover", new { TaskInstanceId = tasks[0], NewUserId = 1502, RequestingUserId = 1501 }));
            Assert.True(this.workflowManager.Command("RejectTakeover", new { TaskInstanceId = tasks[1], NewUserId = 1502, RequestingUserId = 1501 }));

            // Sub types 3 and 7 both go back to requester 1501 and name the rejecting user 1502.
            Assert.Equal(new[] { 1501 }, this.workflowManager.WaitSent(3, "TASKINSTANCEID", tasks[0]).UsersId);
            Assert.Equal("User 1502", Value(this.workflowManager.WaitSent(7, "TASKINSTANCEID", tasks[1]), "NEWUSERFULLNAME"));
            // Both rejections are logged with accepted = 0, matched by an array parameter through
            // ANY.
            Assert.Equal(2, Db.Scalar<int>("SELECT count(*) FROM workflow_task_log WHERE task_instance_id = ANY(@tasks) AND accepted = 0", new { tasks }));
        }

        [Fact]
        public void TaskCommands_StoreTheirStateAndNotes()
        {
            Db.Users(1601, 1602);
            // Both tasks are assigned to 1602, while 1601 is the one who asks for the skip.
            var tasks = Db.Workflow(Db.Template(1600, "http://ops"), 1601, 0, 1602, 1602);

            Assert.True(this.workflowManager.Command("StartTask", new { TaskInstanceId = tasks[0] }));
            Assert.True(this.workflowManager.Command("CloseTask", new { TaskInstanceId = tasks[0], ResultId = 5, Note = "done" }));
            Assert.True(this.workflowManager.Command("SkipTask", new { TaskInstanceId = tasks[1], RequestingUserId = 1601, Note = "not needed" }));
            Assert.True(this.workflowManager.Command("SaveTaskNote", new { TaskInstanceId = tasks[1], Note = "see camera 3" }));

            // The tuple is filled from the selected columns in order, and rows are sorted by task
            // id so that they line up with tasks.
            var stored = Db.Query<(bool Started, bool Ended, bool Skipped, int? Result, string Note)>(
                "SELECT start_time IS NOT NULL, end_time IS NOT NULL, skipped, result_id, note FROM task_instance WHERE task_instance_id = ANY(@tasks) ORDER BY task_instance_id", new { tasks });
            // The skipped task counts as ended without a start or a result, and its stored note is
            // "see camera 3" because SaveTaskNote replaced the skip note, which survives only in
            // the notification.
            Assert.Equal(new[] { (true, true, false, (int?)5, "done"), (false, true, true, null, "see camera 3") }, stored);
            var skipped = this.workflowManager.WaitSent(12, "TASKINSTANCEID", tasks[1]);
            Assert.Equal(("not needed", "User 1601"), (Value(skipped, "NOTE"), Value(skipped, "REQUESTINGUSERFULLNAME")));
            // Operations are logged under the assignee 1602, not under requester 1601, and
            // SaveTaskNote adds no entry here.
            Assert.Equal(new[] { "Start", "Close", "Skip" }, Db.Query<string>(
                "SELECT action_name FROM user_action_log WHERE user_id = 1602 AND function_code = 'WORKFLOW_TASK_OPERATION' ORDER BY user_action_log_id"));

            // Posts directly so that the status code can be read; with no TaskInstanceId the
            // request is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, this.workflowManager.Post("/api/Workflow/SaveTaskNote", new { Note = "no task" }).StatusCode);
        }

        [Fact]
        public void SetUserStatus_StoresStatusAndExpiryAndAnnouncesUnavailability()
        {
            Db.Users(1701);

            // Setting status 2 sends sub type 13, found by the user's full name.
            Assert.True(this.workflowManager.Command("SetUserStatus", new { UserId = 1701, UserStatusId = 2, ExpiredTime = 30 }));
            this.workflowManager.WaitSent(13, "USERFULLNAME", "User 1701");
            // AddExpirationMinutes adds to the stored expiry: 30 + 10 gives about 40 minutes from
            // now, rounded to whole minutes.
            Assert.True(this.workflowManager.Command("SetUserStatus", new { UserId = 1701, UserStatusId = 2, ExpiredTime = 10, AddExpirationMinutes = true }));
            Assert.Equal(40, Db.Scalar<double>("SELECT round(extract(epoch FROM expiration_time - now()::timestamp) / 60) FROM user_status WHERE user_id = 1701"));

            // Ending the unavailability succeeds once, a second identical call returns false, and
            // status 1 stays stored.
            Assert.True(this.workflowManager.Command("SetUserStatus", new { UserId = 1701, UserStatusId = 1, ExpiredTime = 60, TerminateUnavailability = true }));
            Assert.False(this.workflowManager.Command("SetUserStatus", new { UserId = 1701, UserStatusId = 1, ExpiredTime = 60, TerminateUnavailability = true }));
            Assert.Equal(1, Db.Scalar<int>("SELECT user_status_id FROM user_status WHERE user_id = 1701"));
        }

        /// <summary>
        /// Looks up the workflow instance that owns a seeded task, which the workflow-level
        /// commands need.
        /// </summary>
        private static int WorkflowOf(int taskInstanceId) =>
            Db.Scalar<int>("SELECT workflow_instance_id FROM task_instance WHERE task_instance_id = @taskInstanceId", new { taskInstanceId });

        /// <summary>
        /// Single throws when the key is missing or appears twice, and a null parameter value comes
        /// back as null.
        /// </summary>
        private static string Value(SituationMessage message, string key) => message.Parameters.Single(p => p.Key == key).Value?.ToString();
    }
}
