/*
 * End-to-end tests that publish situation messages to the workflow manager and check the workflow
 * and task rows created from them. Each test seeds its own id range, publishes, and polls until
 * the asynchronous result appears. It then compares owners, sources and filled action URLs.
 * Situation builds each message with subtype 1, the current time and at most one area.
 */
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other.
    /// </summary>
    [Collection("Services")]
    public class CoreServiceTests
    {
        private readonly WorkflowManagerHost workflowManager;

        public CoreServiceTests(Services services)
        {
            this.workflowManager = services.WorkflowManager;
        }

        [Fact]
        public void Situation_BecomesWorkflowWithItsUrlFilledAndItsEventAssigned()
        {
            Db.Users(1101);
            // Covers each kind of placeholder: a parameter, the nearest device lists, corridor and
            // panel, one with no value, and one taken from a coordinate.
            var template = Db.Template(1100, "http://ops/{{ROAD}}?cams={{NEARESTCAMERAS}}&tlcs={{NEARESTTLCS}}&corridor={{CORRIDORID}}&panel={{PANELID}}&x={{UNKNOWN}}&at=km{{LOCATION_X_1}}east");
            // User 1101 has priority 0 for area 1100, the area the situation names, so that user
            // becomes owner.
            Db.Execute("INSERT INTO user_area_template VALUES (1101, 1100, @template, 0)", new { template });
            // Around latitude 10, longitude 20: three cameras by distance, a fourth beyond the
            // three asked for, two controllers, and two panels of which 1131 is the fastest to
            // reach the situation, on corridor 1141.
            Db.Execute("INSERT INTO camera VALUES (1113, 10.003, 20), (1111, 10.001, 20), (1114, 10.01, 20), (1112, 10, 20.002)");
            // Worked distances: camera 1111 is 0.001 north; 1112 is 0.002 east times the cosine of
            // 10 degrees, about 0.00197; 1113 is 0.003; 1114 is 0.01. Asking for three therefore
            // gives 1111, 1112, 1113. Controller 1121 at about 0.00098 ranks before 1122 at about
            // 0.0028.
            Db.Execute("INSERT INTO traffic_light_controller VALUES (1122, 10.002, 20.002), (1121, 10, 20.001)");
            Db.Execute("INSERT INTO vms VALUES (1132, 10.3, 20.3), (1131, 10.01, 20.01)");
            Db.Execute("INSERT INTO corridor_panel VALUES (1142, 1132), (1141, 1131)");
            // Unique per run, so reruns against the same database do not collide.
            var eventCode = $"EVT-{Guid.NewGuid():N}";
            Tem.Client.CreateEvent(eventCode, DateTime.Now, 0, false);

            this.workflowManager.Publish(Situation(1100, "job", 1100,
                ("ROAD", "A1"), ("LOCATION_X_1", "20"), ("LOCATION_Y_1", "10"), ("WORKFLOW_SOURCE_DESCRIPTION", "Event"), ("WORKFLOW_SOURCE_ID", eventCode)));

            // The workflow is built asynchronously, so the test polls before reading rows.
            Repo.WaitFor(() => Tem.Event(eventCode).AssigneeUserId == 1101, "the event's assignee");
            var workflow = Db.Query<(int Owner, string Source, string Url, int Assignee)>(
                "SELECT w.owner_id, w.source_id, t.action_url, t.assignee_id FROM workflow_instance w JOIN task_instance t USING (workflow_instance_id) WHERE w.deduplication_key = 'job'").Single();
            // UNKNOWN has no value and becomes empty, LOCATION_X_1 gives 20, and 1114 falls
            // outside the three nearest cameras.
            Assert.Equal((1101, eventCode, "http://ops/A1?cams=1111,1112,1113&tlcs=1121,1122&corridor=1141&panel=1131&x=&at=km20east", 1101), workflow);
        }

        [Fact]
        public void Situations_FollowDeduplicationTemplateParametersAndOwnerPrecedence()
        {
            // Of the two templates of the type, the situations hold the parameter of the first only.
            var roadA1 = Db.Template(1200, "http://ops/{{ROAD}}?cams={{NEARESTCAMERAS}}");
            var roadA2 = Db.Template(1200, "http://ops/other");
            Db.Execute("INSERT INTO workflow_template_parameter VALUES (@roadA1, 'ROAD', 'A1'), (@roadA2, 'ROAD', 'A2')", new { roadA1, roadA2 });
            // In area 1201, 1203 comes first but is unavailable, so 1202 may own.
            Db.Execute("INSERT INTO user_area_template VALUES (1203, 1201, @roadA1, 0), (1202, 1201, @roadA1, 1)", new { roadA1 });
            Db.Execute("INSERT INTO user_status VALUES (1203, 2, now() + interval '1 hour')");
            Db.Execute("INSERT INTO camera VALUES (1251, -10, -20)");
            // The lower-case a1 from the situation overrides the template's ROAD value A1, as the
            // expected URL shows.
            var at = new[] { ("ROAD", (object)"a1"), ("LOCATION_X_1", "-20"), ("LOCATION_Y_1", "-10") };

            // The expectations show the owner precedence: WORKFLOW_OWNER_ID 1209 first, then the
            // area's candidate 1202, then CREATOR_1_ID 1208 when area 1299 has no candidate.
            // rule-none has no owner and makes no workflow. The second rule-owner repeats a key,
            // so 1207 never appears.
            this.workflowManager.Publish(
                Situation(1200, "rule-owner", 1201, at.Append(("WORKFLOW_OWNER_ID", 1209)).Append(("CREATOR_1_ID", 1208)).ToArray()),
                Situation(1200, "rule-area", 1201, at.Append(("CREATOR_1_ID", 1208)).ToArray()),
                Situation(1200, "rule-creator", 1299, at.Append(("CREATOR_1_ID", 1208)).ToArray()),
                Situation(1200, "rule-none", 1299, at),
                Situation(1200, "rule-owner", 1201, at.Append(("WORKFLOW_OWNER_ID", 1207)).ToArray()),
                Situation(1200, "rule-nocoordinates", null, ("ROAD", "A1"), ("WORKFLOW_OWNER_ID", 1209)));

            // Only the last key is awaited, so the assertions rely on the earlier situations being
            // handled first.
            Repo.WaitFor(() => Db.Scalar<bool>("SELECT EXISTS (SELECT 1 FROM workflow_instance WHERE deduplication_key = 'rule-nocoordinates')"), "the last situation");
            var workflows = Db.Query<(string Key, int Template, int Owner, string Url)>(
                "SELECT w.deduplication_key, w.workflow_template_id, w.owner_id, t.action_url FROM workflow_instance w JOIN task_instance t USING (workflow_instance_id) WHERE w.deduplication_key LIKE 'rule-%' ORDER BY w.workflow_instance_id");
            Assert.Equal(new[]
            {
                ("rule-owner", roadA1, 1209),
                ("rule-area", roadA1, 1202),
                ("rule-creator", roadA1, 1208),
                ("rule-nocoordinates", roadA1, 1209),
            }, workflows.Select(w => (w.Key, w.Template, w.Owner)));
            // The trailing comma means more cameras follow 1251, so only the nearest one is
            // pinned.
            Assert.StartsWith("http://ops/a1?cams=1251,", workflows[0].Url);
            // A placeholder that cannot be filled leaves the whole URL as the template has it.
            Assert.Equal("http://ops/{{ROAD}}?cams={{NEARESTCAMERAS}}", workflows[3].Url);
        }

        /// <summary>
        /// A null areaId gives an empty AreasId list, not a list holding a default.
        /// </summary>
        private static SituationMessage Situation(int typeCode, string deduplicationKey, int? areaId, params (string Key, object Value)[] parameters) =>
            new SituationMessage
            {
                TypeCode = typeCode,
                SubTypeCode = 1,
                SituationTime = DateTime.Now,
                DeduplicationKey = deduplicationKey,
                AreasId = areaId.HasValue ? new() { areaId.Value } : new(),
                Parameters = parameters.Select(p => new Parameter(p.Key, p.Value)).ToList(),
            };
    }
}
