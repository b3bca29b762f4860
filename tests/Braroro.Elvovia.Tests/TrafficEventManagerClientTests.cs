/*
 * Exercises the traffic event manager web client against a running service, sharing one client
 * through the static Tem holder. Each test makes fresh event codes from GUIDs, writes through the
 * client and reads back through Tem.Event, which queries by one code and yields null when none
 * match. Other tests cover token reuse, the Endpoints mapping, the certificate callback during a
 * post, and the example program run as a child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TrafficEventManagerClient;
using TrafficEventManagerClient.Dto;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    /// <summary>
    /// The process-wide web client of the tests: the first GetInstance fixes its settings.
    /// </summary>
    public static class Tem
    {
        /// <summary>
        /// Endpoints maps the Export operation to Discard, and the OAuth config points at the token
        /// path of the same service.
        /// </summary>
        public static readonly TrafficEventManagerWebClient Client = TrafficEventManagerWebClient.GetInstance(
            new OAuthTrafficEventManager(new OAuthConfig("workflowmanager", "workflowmanager", Repo.TemUrl + "token", "tests", "tests", true, false)),
            new TrafficEventManagerClientConfig { BaseUri = Repo.TemUrl, Endpoints = new Dictionary<string, string> { ["Export"] = "Discard" } });

        public static EventDto Event(string eventCode) =>
            Client.GetEventInstances(new EvtQuery { EventCodes = new List<string> { eventCode } }).Value.Events.SingleOrDefault();
    }

    public class TrafficEventManagerClientTests
    {
        [Fact]
        public void Operations_PostWithTheTokenAndReadTheAnswer()
        {
            // The GUID in N format gives a unique code, so repeated runs against the same service
            // don't collide.
            var eventCode = $"EVT-{Guid.NewGuid():N}";

            Assert.True(Tem.Client.CreateEvent(eventCode, DateTime.Now, 0, false));
            Assert.True(Tem.Client.UpdateAssigneeEventOverview(-1, eventCode, 42));
            Assert.True(Tem.Client.Terminate(eventCode, 'T', 1));
            // Merging into a code that was never created fails and returns false.
            Assert.False(Tem.Client.Merge(eventCode, "EVT-unknown"));

            var stored = Tem.Event(eventCode);
            Assert.Equal(42, stored.AssigneeUserId);
            Assert.Equal('T', stored.Status);
            Assert.Equal(1, stored.Archived);

            // An event instance created and changed without an update time reads back with what each sent.
            Assert.True(Tem.Client.CreateEventInstance(eventCode, 0, 'A', 0, 1, 1, 1, null, null, eventTypeId: 5, eventSubtypeId: 6, updateTime: null, null, null, 1, 0, 0, 1, 1, "tests", "tests", "Main street", 0, 15.97f, 45.81f, "EPSG:4326", "", 0, 0, "", "", "", "", "", "Accident", 0, eventAssigneeId: 7, null, false, null, null, null).IsSuccess);
            stored = Tem.Event(eventCode);
            Assert.Equal((5, 6, (int?)7), (stored.TypeId, stored.SubTypeId, stored.AssigneeUserId));
            Assert.True(Tem.Client.Update(eventCode, 0, 'A', 0, 1, 1, 1, null, null, eventTypeId: 8, eventSubtypeId: 9, updateTime: null, null, null, 1, 0, 0, 1, 1, "tests", "tests", "Main street", 0, 15.97f, 45.81f, "EPSG:4326", "", 0, 0, "", "", "", "", "Accident", 0, eventAssigneeId: 10, null, false, null, null, null).IsSuccess);
            stored = Tem.Event(eventCode);
            Assert.Equal((8, 9, (int?)10), (stored.TypeId, stored.SubTypeId, stored.AssigneeUserId));

            // A scenario event instance made from a model without coordinates reads back with its id, type and subtype.
            var scenarioCode = $"SCN-{Guid.NewGuid():N}";
            // The returned instance id must match what the query reads back for the scenario code.
            var instanceId = Tem.Client.EvtScenarioCreateEvtInstance(new EventModelDto { eventTypeId = 7, eventSubtypeId = 8, scnName = "flood" }, "2026-12-14 22:00", null, scenarioCode, "flood");
            stored = Tem.Event(scenarioCode);
            Assert.Equal((instanceId, 7, 8), (stored.EventInstanceId, stored.TypeId, stored.SubTypeId));
        }

        [Fact]
        public void Endpoints_EntryReplacesTheOperationName()
        {
            // The tests' settings send Export to the Discard endpoint.
            var eventCode = $"EVT-{Guid.NewGuid():N}";
            Tem.Client.CreateEvent(eventCode, DateTime.Now, 0, false);

            Assert.True(Tem.Client.Export(eventCode, 1));
            // Export still reports success, while the stored event's Valid field reads 0.
            Assert.Equal(0, Tem.Event(eventCode).Valid);
        }

        [Fact]
        public void SignIn_KeepsItsTokenForItsLifetime()
        {
            var oauth = new OAuthTrafficEventManager(new OAuthConfig("workflowmanager", "workflowmanager", Repo.TemUrl + "token", "tests", "tests", true, false));

            // Two calls with false on one OAuthTrafficEventManager must yield the same token
            // string.
            var token = oauth.ExecuteGetAccessToken(false).Token;
            Assert.Equal(token, oauth.ExecuteGetAccessToken(false).Token);
        }

        [Fact]
        public void Post_LeavesTheProcessWideCertificateCheckAloneWhileBypassing()
        {
            var handler = new RecordingHandler();

            // The post goes through RecordingHandler and never reaches the network. The assertion
            // requires ServicePointManager's global callback to still be null at send time, with
            // true passed as the second argument.
            new HttpClient(handler).PostWithJsonResponse<bool>(Repo.TemUrl, true, null, new StringContent(string.Empty));

            Assert.Null(handler.ProcessWideCallback);
        }

        [Fact]
        public void Example_RunsItsOperationsAndFailsOnAWrongPassword()
        {
            // The example's settings are read from the repository, with every "5082" in the text
            // replaced by "5182".
            var settings = File.ReadAllText(Path.Combine(Repo.Root, "examples/TrafficEventManagerExample/settings.json")).Replace("5082", "5182");

            var (exitCode, output) = RunExample(settings);
            Assert.Equal(0, exitCode);
            Assert.Matches("GetEventInstances: EXAMPLE-\\d+ instance \\d+ assignee 7 status A", output);
            Assert.Contains("Terminate: True", output);

            (exitCode, output) = RunExample(settings.Replace("\"Password\": \"workflowmanager\"", "\"Password\": \"wrong\""));
            Assert.NotEqual(0, exitCode);
            Assert.Contains("401 (Unauthorized)", output);
        }

        /// <summary>
        /// Runs the built example with the settings file path as its only argument. Returns the
        /// exit code together with stdout followed by stderr.
        /// </summary>
        private static (int ExitCode, string Output) RunExample(string settings)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, settings);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Repo.Program("examples/TrafficEventManagerExample", "TrafficEventManagerExample"));
            info.ArgumentList.Add(file);
            using var process = Process.Start(info);
            // Stdout drains asynchronously while stderr is read to the end, so neither redirected
            // pipe can fill up and stall the child.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The temp file is removed only after the child has exited and no longer needs it.
            File.Delete(file);
            return (process.ExitCode, output.Result + error);
        }

        /// <summary>
        /// Answers true, and keeps the process-wide certificate callback seen while sending.
        /// </summary>
        private sealed class RecordingHandler : HttpMessageHandler
        {
            public RemoteCertificateValidationCallback ProcessWideCallback { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The callback is read inside the send, which is where a post would have changed
                // it.
                this.ProcessWideCallback = ServicePointManager.ServerCertificateValidationCallback;
                // The body "true" lets PostWithJsonResponse<bool> parse a bool from the response.
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("true") });
            }
        }
    }
}
