/*
 * Runs the workflow service's timed background jobs against a live database in two host
 * configurations and checks their effects. Each xUnit collection owns one WorkflowManagerHost,
 * built in its fixture with command-line overrides. Tests in a collection share that host and the
 * database, and each test here uses its own user, template and task ids. Assertions either wait
 * for a sent message or a database value, or sleep past several one-second ticks and then check
 * that nothing was repeated or changed.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    [CollectionDefinition("Timed")]
    public class TimedCollection : ICollectionFixture<TimedWorkflowManager>
    {
    }

    /// <summary>
    /// A WorkflowManager whose timed services all tick every second.
    /// </summary>
    public sealed class TimedWorkflowManager : IDisposable
    {
        /// <summary>
        /// Each of the three sections gets a one-second DueTime and Period, for example
        /// "--UserTask:TimeoutService:Period=00:00:01", which makes six settings. The two Enabled
        /// flags bring the argument array to eight.
        /// </summary>
        public WorkflowManagerHost Host { get; } = new WorkflowManagerHost(5191, "timed",
            new[] { "WorkflowManager", "UserTask", "ScheduledHTOverTask" }
                .SelectMany(s => new[] { $"--{s}:TimeoutService:DueTime=00:00:01", $"--{s}:TimeoutService:Period=00:00:01" })
                .Concat(new[] { "--UserTask:Enabled=true", "--ScheduledHTOverTask:Enabled=true" }).ToArray());

        /// <summary>
        /// xUnit disposes the collection fixture after the last test in the "Timed" collection, so
        /// the host lives across all of them.
        /// </summary>
        public void Dispose() => this.Host.Dispose();
    }

    [Collection("Timed")]
    public class TimedServicesTests
    {
        private readonly WorkflowManagerHost workflowManager;

        public TimedServicesTests(TimedWorkflowManager timed)
        {
            this.workflowManager = timed.Host;
        }

        [Fact]
        public void TaskTimeoutService_SendsEachElapsedTimeoutOnce()
        {
            Db.Users(1801, 1802);
            // The template sets a one-minute reaction limit, a two-minute completion limit and a
            // three-minute workflow completion limit.
            var template = Db.Template(1800, "http://ops", reactionMinutes: 1, completionMinutes: 2, workflowCompletionMinutes: 3);
            var task = Db.Workflow(template, 1801, 10, 1802).Single();
            var workflowId = Db.Scalar<int>("SELECT workflow_instance_id FROM task_instance WHERE task_instance_id = @task", new { task });

            // Each WaitSent blocks until a message with that number and that parameter value has
            // been sent. The first message must name user 1802 in ASSIGNEEFULLNAME and list 1802
            // before 1801.
            var reaction = this.workflowManager.WaitSent(10, "TASKINSTANCEID", task);
            Assert.Equal(new[] { 1802, 1801 }, reaction.UsersId);
            Assert.Equal("User 1802", reaction.Parameters.Single(p => p.Key == "ASSIGNEEFULLNAME").Value);
            Assert.Equal(new[] { 1802, 1801 }, this.workflowManager.WaitSent(9, "TASKINSTANCEID", task).UsersId);
            Assert.Equal(new[] { 1801 }, this.workflowManager.WaitSent(11, "WORKFLOWINSTANCEID", workflowId).UsersId);

            // Three seconds cover several one-second ticks, so a timeout sent on every tick would
            // push the count above three.
            Thread.Sleep(3000);
            var keys = new[] { $"WorkflowManager_TaskReactionTimeoutElapsed_{task}", $"WorkflowManager_TaskCompletionTimeoutElapsed_{task}", $"WorkflowManager_WorkflowCompletionTimeoutElapsed_{workflowId}" };
            Assert.Equal(3, this.workflowManager.Sent.Count(m => keys.Contains(m.DeduplicationKey)));
            // Sorted by timeout_type, the task and workflow completion entries come before the
            // single reaction entry.
            Assert.Equal(new[] { "Completion", "Completion", "Reaction" }, Db.Query<string>(
                "SELECT timeout_type FROM workflow_task_log WHERE workflow_instance_id = @workflowId ORDER BY timeout_type", new { workflowId }));
        }

        [Fact]
        public void CheckUserTask_MarksExpiredUsersOffline()
        {
            // User 1901's row expired a minute ago and 1902's expires in an hour; both rows start
            // with status 1.
            Db.Execute("INSERT INTO user_status VALUES (1901, 1, now() - interval '1 minute'), (1902, 1, now() + interval '1 hour')");

            // Polls until 1901's status becomes 3, while 1902, which has not yet expired, must
            // keep status 1.
            Repo.WaitFor(() => Db.Scalar<int>("SELECT user_status_id FROM user_status WHERE user_id = 1901") == 3, "user 1901 offline");
            Assert.Equal(1, Db.Scalar<int>("SELECT user_status_id FROM user_status WHERE user_id = 1902"));
        }

        [Fact]
        public void CheckScheduledHTOverTask_SendsDueRequestsAfterARestart()
        {
            Db.Users(2001, 2002);
            var tasks = Db.Workflow(Db.Template(2000, "http://ops"), 2001, 0, 2001, 2001);
            // tasks[0] is scheduled eight seconds ahead and tasks[1] an hour ahead.
            Assert.True(this.workflowManager.Command("RequestHandover", new { TaskInstanceId = tasks[0], UserId = 2002, RequestingUserId = 2001, RequestTimestamp = DateTime.Now, ScheduledTime = DateTime.Now.AddSeconds(8) }));
            Assert.True(this.workflowManager.Command("RequestHandover", new { TaskInstanceId = tasks[1], UserId = 2002, RequestingUserId = 2001, RequestTimestamp = DateTime.Now, ScheduledTime = DateTime.Now.AddHours(1) }));

            // The restart happens before the first schedule is due, so the later send has to come
            // from what the database stored.
            this.workflowManager.Restart();

            Assert.Equal(new[] { 2002 }, this.workflowManager.WaitSent(1, "TASKINSTANCEID", tasks[0]).UsersId);
            string Schedule(int task) => Db.Scalar<string>("SELECT scheduled_htover_request FROM task_instance WHERE task_instance_id = @task", new { task });
            // Once the request is sent, its stored schedule becomes an empty string; the request
            // an hour away must stay set and unsent.
            Repo.WaitFor(() => Schedule(tasks[0]) == string.Empty, "the sent request's schedule cleared");
            Assert.NotEmpty(Schedule(tasks[1]));
            Assert.DoesNotContain(this.workflowManager.Sent, m => m.Parameters.Any(p => p.Key == "TASKINSTANCEID" && p.Value.ToString() == tasks[1].ToString()));
        }
    }

    [CollectionDefinition("Unnotified")]
    public class UnnotifiedCollection : ICollectionFixture<UnnotifiedWorkflowManager>
    {
    }

    /// <summary>
    /// A WorkflowManager whose timeout service ticks every second, with no notification configured
    /// for rejected handovers, task completion timeouts and skipped tasks.
    /// </summary>
    public sealed class UnnotifiedWorkflowManager : IDisposable
    {
        /// <summary>
        /// NotificationConfigs entries 2, 8 and 11 have their UseCase overridden with
        /// HandoverRequested. Only the WorkflowManager timeout service ticks here, because UserTask
        /// and ScheduledHTOverTask are turned off.
        /// </summary>
        public WorkflowManagerHost Host { get; } = new WorkflowManagerHost(5192, "unnotified",
            new[] { 2, 8, 11 }.Select(i => $"--WorkflowManager:NotificationConfigs:{i}:UseCase=HandoverRequested")
                .Concat(new[] { "--WorkflowManager:TimeoutService:DueTime=00:00:01", "--WorkflowManager:TimeoutService:Period=00:00:01", "--UserTask:Enabled=false", "--ScheduledHTOverTask:Enabled=false" }).ToArray());

        public void Dispose() => this.Host.Dispose();
    }

    [Collection("Unnotified")]
    public class UnnotifiedUseCaseTests
    {
        private readonly WorkflowManagerHost workflowManager;

        public UnnotifiedUseCaseTests(UnnotifiedWorkflowManager unnotified)
        {
            this.workflowManager = unnotified.Host;
        }

        [Fact]
        public void CommandsAndTimeouts_WorkWithoutTheirNotification()
        {
            Db.Users(2201, 2202);
            // Two tasks are assigned to 2202 under a template with a one-minute reaction limit and
            // a two-minute completion limit.
            var tasks = Db.Workflow(Db.Template(2200, "http://ops", reactionMinutes: 1, completionMinutes: 2), 2201, 10, 2202, 2202);

            // The skip is stored and the rejection logged, with nothing sent.
            Assert.False(this.workflowManager.Command("SkipTask", new { TaskInstanceId = tasks[0], RequestingUserId = 2201, Note = "not needed" }));
            Assert.True(Db.Scalar<bool>("SELECT skipped FROM task_instance WHERE task_instance_id = @task", new { task = tasks[0] }));
            Assert.False(this.workflowManager.Command("RejectHandover", new { TaskInstanceId = tasks[1], NewUserId = 2201, RequestingUserId = 2202 }));
            Assert.Equal(1, Db.Scalar<int>("SELECT count(*) FROM workflow_task_log WHERE task_instance_id = @task AND accepted = 0", new { task = tasks[1] }));

            // The task's completion timeout goes unnotified; its reaction timeout is still sent.
            Assert.Equal(new[] { 2202, 2201 }, this.workflowManager.WaitSent(10, "TASKINSTANCEID", tasks[1]).UsersId);
        }
    }

    [Collection("Services")]
    public class DisabledTimedServiceTests
    {
        [Fact]
        public void CheckUserTask_DisabledDoesNothing()
        {
            // The Services WorkflowManager has UserTask disabled with a one-second period.
            Db.Execute("INSERT INTO user_status VALUES (2101, 1, now() - interval '1 minute')");

            // Three seconds span several one-second periods, so an enabled service would already
            // have changed the expired row's status.
            Thread.Sleep(3000);

            Assert.Equal(1, Db.Scalar<int>("SELECT user_status_id FROM user_status WHERE user_id = 2101"));
        }
    }
}
