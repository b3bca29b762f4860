using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.Messaging;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braroro.Elvovia.Tests
{
    /// <summary>
    /// Where the built programs are, and the addresses of what ./run.sh test starts.
    /// </summary>
    public static class Repo
    {
        public const string MireoUrl = "http://127.0.0.1:5181/route";
        public const string TemUrl = "http://127.0.0.1:5182/";
        public const string Database = "Host=127.0.0.1;Port=5432;Database=omnia_test;Username=omnia;Password=omnia";
        public const string Broker = "amqp://guest:guest@127.0.0.1:5672/";

        public static readonly string Root = FindRoot(AppContext.BaseDirectory);

        /// <summary>
        /// The built program of a project folder, in the configuration the tests were built in.
        /// </summary>
        public static string Program(string folder, string name)
        {
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            return Path.Combine(Root, folder, "bin", configuration, "net10.0", name + ".dll");
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, $"Timed out waiting for {what}");
                Thread.Sleep(200);
            }
        }

        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "TrafficControl.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    /// <summary>
    /// The test database: emptied once per test run.
    /// </summary>
    public static class Db
    {
        private static readonly Lazy<bool> cleared = new Lazy<bool>(() =>
        {
            using var connection = new NpgsqlConnection(Repo.Database);
            connection.Execute(@"TRUNCATE users, user_status, workflow_template, workflow_template_task, workflow_template_parameter, user_area_template,
                workflow_instance, task_instance, user_action_log, workflow_task_log, camera, traffic_light_controller, vms, corridor_panel CASCADE");
            return true;
        });

        public static int Execute(string sql, object parameters = null)
        {
            using var connection = Connect();
            return connection.Execute(sql, parameters);
        }

        public static T Scalar<T>(string sql, object parameters = null)
        {
            using var connection = Connect();
            return connection.ExecuteScalar<T>(sql, parameters);
        }

        public static List<T> Query<T>(string sql, object parameters = null)
        {
            using var connection = Connect();
            return connection.Query<T>(sql, parameters).ToList();
        }

        /// <summary>
        /// A template of one task, for situations of the type; returns the template id.
        /// </summary>
        public static int Template(int typeCode, string url, int? reactionMinutes = null, int? completionMinutes = null, int? workflowCompletionMinutes = null)
        {
            var id = Scalar<int>("INSERT INTO workflow_template (type_code, subtype_code, completion_minutes) VALUES (@typeCode, 1, @workflowCompletionMinutes) RETURNING workflow_template_id", new { typeCode, workflowCompletionMinutes });
            Execute("INSERT INTO workflow_template_task (workflow_template_id, task_name, details, url, reaction_minutes, completion_minutes) VALUES (@id, 'Task of ' || @id, 'Details', @url, @reactionMinutes, @completionMinutes)",
                new { id, url, reactionMinutes, completionMinutes });
            return id;
        }

        /// <summary>
        /// A workflow of the template owned by the user, with one task per user given, created
        /// minutesAgo; returns the task instance ids.
        /// </summary>
        public static int[] Workflow(int templateId, int ownerId, int minutesAgo, params int[] assignees)
        {
            var workflowId = Scalar<int>("INSERT INTO workflow_instance (workflow_template_id, notification_time, owner_id, source_id, source_description) VALUES (@templateId, now()::timestamp - @minutesAgo * interval '1 minute', @ownerId, 'EVT', 'Event') RETURNING workflow_instance_id",
                new { templateId, ownerId, minutesAgo });
            return assignees.Select(assignee => Scalar<int>("INSERT INTO task_instance (workflow_instance_id, task_id, assignee_id) SELECT @workflowId, task_id, @assignee FROM workflow_template_task WHERE workflow_template_id = @templateId RETURNING task_instance_id",
                new { workflowId, templateId, assignee })).ToArray();
        }

        public static void Users(params int[] ids)
        {
            foreach (var id in ids)
            {
                Execute("INSERT INTO users VALUES (@id, 'User ' || @id) ON CONFLICT DO NOTHING", new { id });
            }
        }

        private static NpgsqlConnection Connect()
        {
            _ = cleared.Value;
            return new NpgsqlConnection(Repo.Database);
        }
    }

    /// <summary>
    /// A built program run as its own process; stopped on Dispose.
    /// </summary>
    public class ServiceProcess : IDisposable
    {
        private readonly string url;
        private readonly string[] arguments;
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public ServiceProcess(string url, string program, params string[] arguments)
        {
            this.url = url;
            this.arguments = new[] { program, "--urls", url }.Concat(arguments).ToArray();
            this.Start();
        }

        public HttpClient Http { get; } = new HttpClient();

        public HttpResponseMessage Post(string path, object body) => this.Http.PostAsJsonAsync(this.url + path, body).Result;

        public void Restart()
        {
            this.Stop();
            this.Start();
        }

        public void Dispose() => this.Stop();

        private void Start()
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            this.arguments.ToList().ForEach(info.ArgumentList.Add);
            this.process = Process.Start(info);
            this.process.OutputDataReceived += (s, e) => { lock (this.output) this.output.AppendLine(e.Data); };
            this.process.ErrorDataReceived += (s, e) => { lock (this.output) this.output.AppendLine(e.Data); };
            this.process.BeginOutputReadLine();
            this.process.BeginErrorReadLine();
            Repo.WaitFor(() => this.Answers() || this.process.HasExited, $"{this.url} to start");
            lock (this.output)
            {
                Assert.False(this.process.HasExited, this.output.ToString());
            }
        }

        private bool Answers()
        {
            try
            {
                this.Http.GetAsync(this.url).Wait();
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private void Stop()
        {
            this.process.Kill(true);
            this.process.WaitForExit();
        }
    }

    [CollectionDefinition("Services")]
    public class ServicesCollection : ICollectionFixture<Services>
    {
    }

    /// <summary>
    /// RoutingEngine against the Mireo stand-in, and a WorkflowManager whose timed services stay
    /// idle (UserTask disabled with a one-second period).
    /// </summary>
    public sealed class Services : IDisposable
    {
        public ServiceProcess RoutingEngine { get; } = new ServiceProcess("http://127.0.0.1:5180",
            Repo.Program("src/Braroro.Elvovia.TC.Omnia.RoutingEngine", "Braroro.Elvovia.TC.Omnia.RoutingEngine"), "--ServiceConfig:MireoUrl=" + Repo.MireoUrl);

        public WorkflowManagerHost WorkflowManager { get; } = new WorkflowManagerHost(5190, "main",
            "--WorkflowManager:TimeoutService:DueTime=01:00:00", "--ScheduledHTOverTask:Enabled=false",
            "--UserTask:Enabled=false", "--UserTask:TimeoutService:DueTime=00:00:01", "--UserTask:TimeoutService:Period=00:00:01");

        public void Dispose()
        {
            this.WorkflowManager.Dispose();
            this.RoutingEngine.Dispose();
        }
    }

    /// <summary>
    /// A WorkflowManager process on queues of its own, against the test database and the
    /// stand-ins; what it sends on its output queue is collected in Sent.
    /// </summary>
    public sealed class WorkflowManagerHost : ServiceProcess
    {
        private readonly RabbitMqMessageBroker broker;

        public WorkflowManagerHost(int port, string queues, params string[] settings)
            : base($"http://127.0.0.1:{port}", Repo.Program("src/Braroro.Elvovia.TC.WorkflowManager", "Braroro.Elvovia.TC.WorkflowManager"), Settings(queues).Concat(settings).ToArray())
        {
            this.broker = NewBroker();
            this.broker.Subscribe($"test.{queues}.output");
            this.broker.MessageReceived += (s, e) => ((SituationCollection)e.Message).Items.ForEach(this.Sent.Enqueue);
            this.QueueInput = $"test.{queues}.input";
        }

        public string QueueInput { get; }

        public void Publish(params SituationMessage[] situations)
        {
            using var broker = NewBroker();
            broker.Send(this.QueueInput, new SituationCollection(situations));
        }

        /// <summary>
        /// Posts a command to the WorkflowController and reads its bool answer.
        /// </summary>
        public bool Command(string action, object command)
        {
            var response = this.Post($"/api/Workflow/{action}", command);
            response.EnsureSuccessStatusCode();
            return response.Content.ReadFromJsonAsync<bool>().Result;
        }

        public ConcurrentQueue<SituationMessage> Sent { get; } = new ConcurrentQueue<SituationMessage>();

        public static RabbitMqMessageBroker NewBroker() => new RabbitMqMessageBroker(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:MessageBroker"] = Repo.Broker }).Build(),
            new NewtonsoftJsonSerializer());

        /// <summary>
        /// Waits for the one message of the notification sub type whose parameter has the value.
        /// </summary>
        public SituationMessage WaitSent(int subTypeCode, string key, object value)
        {
            SituationMessage found = null;
            Repo.WaitFor(() => (found = this.Sent.FirstOrDefault(m => m.SubTypeCode == subTypeCode && m.Parameters.Any(p => p.Key == key && Equals(p.Value?.ToString(), value.ToString())))) != null,
                $"notification {subTypeCode} for {key}={value}");
            return found;
        }

        private static IEnumerable<string> Settings(string queues)
        {
            // The host's queues start empty of earlier runs' messages.
            using (var connection = new ConnectionFactory { Uri = new Uri(Repo.Broker) }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                foreach (var queue in new[] { $"test.{queues}.input", $"test.{queues}.output" })
                {
                    channel.QueueDeclare(queue, true, false, false, null);
                    channel.QueuePurge(queue);
                }
            }

            return new[]
            {
                "--ConnectionStrings:Omnia=" + Repo.Database,
                "--ConnectionStrings:Mistic=" + Repo.Database,
                $"--WorkflowManager:QueueInput=test.{queues}.input",
                $"--WorkflowManager:QueueOutput=test.{queues}.output",
                "--WorkflowManager:BaseUriRoutingEngine=http://127.0.0.1:5180/",
                "--TrafficEventManagerClient:ClientConfig:BaseUri=" + Repo.TemUrl,
                "--TrafficEventManagerClient:OAuthConfig:AccessTokenUrl=" + Repo.TemUrl + "token",
            };
        }
    }
}
