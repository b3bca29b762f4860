/*
 * Turns situation messages from a message broker into workflow instances, one for each workflow
 * template that matches the situation. ExecuteAsync subscribes to the input queue and attaches
 * MessageReceived, which hands each SituationCollection to Process. Process skips situations whose
 * deduplication key already has a workflow, picks an owner, checks template parameters against
 * situation parameters, and builds tasks whose action URLs are filled by ReplaceParameters. For
 * event-sourced situations it then retries setting the event's assignee in the traffic event
 * manager. ReplaceParameters and ReplaceParameter share the {{...}} delimiters and read the same
 * location parameters.
 */
using Braroro.Elvovia.TC.RoutingEngineHttpClient;
using Braroro.Elvovia.TC.Omnia.RoutingEngine.Models;
using Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TrafficEventManagerClient;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WorkflowManager.Config;
using Rest.HttpClientExtensions;
using System.Collections.Generic;

namespace WorkflowManager.Service
{
    internal class CoreService : HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly IWorkflowManagerConfiguration config;
        private readonly IJsonSerializer jsonSerializer;
        private readonly IWorkflowManagerAgent workflowManagerAgent;
        /// <summary>
        /// Set once in the constructor and used only for the assignee update after an event-sourced
        /// workflow is created.
        /// </summary>
        private TrafficEventManagerWebClient temClient;

        /// <summary>
        /// ReplaceParameter strips exactly these delimiter lengths from each regex match, so the
        /// pattern and the key extraction both depend on these two values.
        /// </summary>
        private const string PLACEHOLDER_START = "{{";
        private const string PLACEHOLDER_END = "}}";

        public CoreService(
            IMessageBroker messageBroker,
            IWorkflowManagerConfiguration config,
            IJsonSerializer jsonSerializer,
            ITrafficEventManagerClientConfigs temClientConfig,
            IWorkflowManagerAgent workflowManagerAgent)
        {
            this.messageBroker = messageBroker;
            this.config = config;
            this.jsonSerializer = jsonSerializer;
            this.workflowManagerAgent = workflowManagerAgent;
            temClient = TrafficEventManagerWebClient.GetInstance(
                 new OAuthTrafficEventManager(temClientConfig.OAuthConfig),
                 temClientConfig.ClientConfig);
        }

        /// <summary>
        /// The returned task completes at once; all later work runs in the MessageReceived handler
        /// that the broker raises.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            this.messageBroker.Subscribe(this.config.QueueInput);
            this.messageBroker.MessageReceived += this.MessageReceived;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Processes the situation collection.
        /// </summary>
        /// <param name="situationMessages">The situation messages.</param>
        private void Process(SituationCollection situationMessages)
        {
            foreach (var message in situationMessages.Items)
            {
                // A blank deduplication key skips the existence check, so such a situation can
                // create workflows every time it arrives.
                if (!string.IsNullOrWhiteSpace(message.DeduplicationKey) && this.workflowManagerAgent.ExistWorkflow(message.DeduplicationKey))
                {
                    continue;
                }

                var parameters = message.Parameters;
                // Read once per situation and copied onto every instance; a description of exactly
                // "Event" later triggers the assignee update.
                var workflowSourceDescription = parameters.FirstOrDefault(p => p.Key == "WORKFLOW_SOURCE_DESCRIPTION")?.Value?.ToString();
                var workflowSourceId = parameters.FirstOrDefault(p => p.Key == "WORKFLOW_SOURCE_ID")?.Value?.ToString();
                var workflowTemplates =
                    this.workflowManagerAgent.GetWorkflowTemplates(message.TypeCode, message.SubTypeCode);

                // Parameters for all candidate templates are fetched in one call and looked up by
                // template id inside the loop.
                var templatesParameters = this.workflowManagerAgent.GetTemplateParameters(
                    tasks: workflowTemplates.Select(t => t.WorkflowTemplateId).ToHashSet());

                // Shared across templates, so once one assignee update succeeds, later templates
                // of the same situation make no further attempts.
                var actionTaken = false;
                foreach (var workflowTemplate in workflowTemplates)
                {
                    // Owner order: an integer WORKFLOW_OWNER_ID parameter, else the agent's
                    // possible owner for the area and template, else an integer CREATOR_1_ID. If
                    // none of these yields a value, the template is skipped. For example,
                    // WORKFLOW_OWNER_ID "abc" fails to parse and falls through to the agent.
                    int? ownerId;
                    // Only the first area is used; with no areas it stays null and is passed to
                    // the owner lookup and the instance as null.
                    var areaId = message?.AreasId?.FirstOrDefault();
                    if (!int.TryParse(
                        parameters.FirstOrDefault(p => p.Key == "WORKFLOW_OWNER_ID")?.Value?.ToString(),
                        out var workflowOwnerId))
                    {
                        ownerId = this.workflowManagerAgent.GetPossibleOwnerId(areaId, workflowTemplateId: workflowTemplate.WorkflowTemplateId);
                    }
                    else
                    {
                        ownerId = workflowOwnerId;
                    }

                    if (ownerId == null)
                    {
                        if (int.TryParse(
                         parameters.FirstOrDefault(p => p.Key == "CREATOR_1_ID")?.Value?.ToString(),
                         out var creatorId))
                        {
                            ownerId = creatorId;
                        }
                    }

                    if (ownerId == null)
                    {
                        continue;
                    }

                    // A template with no parameters gets an empty list, so the check below passes
                    // and it is always instantiated once an owner is found.
                    var combinedParameters = templatesParameters.Contains(workflowTemplate.WorkflowTemplateId)
                        ? templatesParameters[workflowTemplate.WorkflowTemplateId].ToList()
                        : new List<Parameter>();

                    var canInstantiate = true;
                    // Every template parameter must match some situation parameter on both key and
                    // value, ignoring case; for example, template ROAD=a1 matches situation
                    // road=A1.
                    foreach (var templateParameter in combinedParameters)
                    {
                        var hasParameter = message.Parameters
                            .Any(situationParameter =>
                                situationParameter.Key.Equals(templateParameter.Key, StringComparison.InvariantCultureIgnoreCase) &&
                                situationParameter.Value.ToString().Equals(templateParameter.Value.ToString(), StringComparison.InvariantCultureIgnoreCase));
                        if (!hasParameter)
                        {
                            canInstantiate = false;
                            break;
                        }
                    }

                    if (!canInstantiate)
                    {
                        continue;
                    }

                    // Every task is assigned to the resolved owner, and its URL placeholders are
                    // filled from the situation parameters.
                    var workflowInstance = new WorkflowInstance
                    {
                        WorkflowTemplateId = workflowTemplate.WorkflowTemplateId,
                        NotificationTime = message.SituationTime,
                        OwnerId = ownerId.Value,
                        SourceTypeId = 1,
                        SourceId = workflowSourceId,
                        SourceDescription = workflowSourceDescription,
                        PriorityLevelId = workflowTemplate.PriorityLevelId,
                        Tasks = workflowTemplate.Tasks.Select(t => new TaskInstance
                        {
                            TaskId = t.TaskID,
                            ActionId = t.ActionID,
                            Details = t.Details,
                            SkillsRequired = t.SkillsRequired,
                            ActionUrl = this.ReplaceParameters(t.Url, parameters),
                            AssigneeId = ownerId.Value,
                            StartTime = null,
                            NotificationTime = null,
                        }).ToList(),
                        DeduplicationKey = message.DeduplicationKey,
                        AreaId = areaId,
                    };

                    // A failed instantiation is logged with the serialized situation, and
                    // processing moves on to the next template.
                    var exito = this.workflowManagerAgent.InstantiateWorkflow(workflowInstance);
                    if (!exito)
                    {
                        Logger.Error($"Cannot process situation \n {this.jsonSerializer.Serialize(message)} templateId {workflowTemplate.WorkflowTemplateId}");
                        continue;
                    }

                    if (workflowSourceDescription == "Event" && !actionTaken)
                    {
                        // Up to five attempts, where a thrown exception counts as a failed
                        // attempt. The thread sleeps two seconds after each failure, including the
                        // last, so this handler can block for about ten seconds.
                        int maxRetries = 5;
                        while (maxRetries > 0 && !actionTaken)
                        {
                            try
                            {
                                actionTaken = this.temClient.UpdateAssigneeEventOverview(-1, workflowSourceId, ownerId.Value);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.Message);
                            }
                            if (actionTaken) break;
                            maxRetries--;
                            Thread.Sleep(2000);
                        }
                    }
                }
            }
        }

        private void MessageReceived(object sender, MessageEventArgs e)
        {
            // Messages of any other type are ignored.
            if (e.Message is not SituationCollection situationCollection)
            {
                return;
            }

            this.Process(situationCollection);
        }

        /// <summary>
        /// First tries the routing-based CORRIDORID/PANELID fill, then replaces every generic
        /// placeholder found in the original text. Matches are taken from the original text but
        /// applied to resultText, so placeholders already filled above are no longer found there.
        /// </summary>
        private string ReplaceParameters(string text, List<Parameter> parameters)
        {
            var latitude = parameters.FirstOrDefault(p => p.Key == "LOCATION_Y_1")?.Value?.ToString();
            // Latitude comes from LOCATION_Y_1 and longitude from LOCATION_X_1. A missing or
            // unparsable value leaves the coordinate null.
            double? y = double.TryParse(latitude, out var parsedY) ? parsedY : null;

            var longitude = parameters.FirstOrDefault(p => p.Key == "LOCATION_X_1")?.Value?.ToString();
            double? x = double.TryParse(longitude, out var parsedX) ? parsedX : null;
            string resultText = text;

            // Matches "{{", optional spaces, word characters, optional spaces and "}}", so both
            // "{{ ROAD }}" and "{{}}" match.
            var pattern = PLACEHOLDER_START + "\\s*\\w*\\s*" + PLACEHOLDER_END;
            // CORRIDORID and PANELID are filled only when both appear in the URL, the situation
            // has both coordinates and a message sign has a travel time. Otherwise they fall
            // through to the generic placeholder handling.
            if (x != null && y != null
                && text != null && text.Contains("{{CORRIDORID}}") && text.Contains("{{PANELID}}"))
            {
                // Builds one trip for each nearby message sign, from the sign to the situation's
                // location. The sign count comes from config and defaults to 10.
                var nearestVms = this.workflowManagerAgent.GetNearestVMS(y.Value, x.Value, this.config.TotalNearestVms ?? 10).ToList();
                List<Trip> trips = new();
                foreach (var vms in nearestVms)
                {
                    trips.Add(new Trip
                    {
                        Origin = new GeographyPoint()
                        {
                            Latitude = vms.Latitude.Value,
                            Longitude = vms.Longitude.Value,
                            IsValid = true
                        },
                        Waypoints = new List<GeographyPoint>(1)
                        {
                            new GeographyPoint()
                            {
                                Latitude = y.Value,
                                Longitude = x.Value,
                                IsValid = true
                            }
                        }
                    });
                }

                // With no signs, this step leaves the text untouched.
                if (trips.Count > 0)
                {
                    // The client is cached under the tag "RoutingEngine". The factory runs only
                    // when that tag is new, using the configured base URI and a 200-second
                    // timeout.
                    var httpClient = HttpClientProvider.Instance.GetOrAdd("RoutingEngine", tag =>
                    {
                        var baseUri = this.config.BaseUriRoutingEngine;
                        return new HttpClientProviderOptions(
                            tag,
                            new Uri(baseUri),
                            TimeSpan.FromSeconds(200),
                            null
                        );
                    });

                    var routing = new RoutingEngineRoutingClient(httpClient);
                    // Blocks on the async call and keeps the trip with the shortest duration, or
                    // null when none are returned.
                    var tt = routing.TravelTimeAsync(new TravelTimeRequest
                    {
                        Trips = trips
                    }).Result.TravelTimes.OrderBy(x => x.Duration).FirstOrDefault();

                    if (tt != null)
                    {
                        // The winning sign is found again by matching the trip origin's
                        // coordinates against the sign list.
                        var panelId = nearestVms.FirstOrDefault(x =>
                                    x.Latitude == tt.Trip.Origin.Latitude
                                 && x.Longitude == tt.Trip.Origin.Longitude).PanelId;

                        var corridor = this.workflowManagerAgent.GetCorridorId(panelId);
                        // When no corridor is found, -1 is used and CORRIDORID becomes an empty
                        // string.
                        var corridorId = corridor.Any() ? corridor.First() : -1;
                        resultText = text
                            .Replace("{{CORRIDORID}}", corridorId == -1 ? string.Empty : corridorId.ToString())
                            .Replace("{{PANELID}}", panelId.ToString());
                    }
                }
            }
            // Any exception in the generic pass, such as missing coordinates for NEARESTCAMERAS,
            // discards all replacements, including CORRIDORID/PANELID, and returns the original
            // text.
            try
            {
                // Null or blank text is returned unchanged.
                if (text != null && !string.IsNullOrWhiteSpace(text))
                {
                    // string.Replace replaces every occurrence, so a repeated placeholder is
                    // filled on its first match, and later matches change nothing.
                    foreach (Match m in Regex.Matches(text, pattern))
                        ReplaceParameter(ref resultText, m.Value, parameters);
                }
            }
            catch (Exception)
            {
                resultText = text;
            }

            return resultText;
        }

        private void ReplaceParameter(ref string text, string value, List<Parameter> parameters)
        {
            // Example: "{{ ROAD }}" has length 10, so Substring(2, 6) gives " ROAD ", which trims
            // to "ROAD".
            var key = value.Substring(PLACEHOLDER_START.Length, value.Length - PLACEHOLDER_START.Length - PLACEHOLDER_END.Length).Trim();
            // If two parameters share a key ignoring case, SingleOrDefault throws, and the catch
            // in ReplaceParameters then returns the original text.
            var par = parameters.SingleOrDefault(p => p.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));
            var latitude = parameters.FirstOrDefault(p => p.Key == "LOCATION_Y_1")?.Value?.ToString();
            double? y = double.TryParse(latitude, out var parsedY) ? parsedY : null;

            var longitude = parameters.FirstOrDefault(p => p.Key == "LOCATION_X_1")?.Value?.ToString();
            double? x = double.TryParse(longitude, out var parsedX) ? parsedX : null;

            // NEARESTCAMERAS needs both coordinates, otherwise it throws. A supplied parameter of
            // that name overrides the lookup; otherwise the text gets comma-joined camera ids,
            // with the count defaulting to 10.
            if (key.Equals("NEARESTCAMERAS", StringComparison.OrdinalIgnoreCase))
            {
                if (!x.HasValue || !y.HasValue)
                {
                    throw new Exception("Missing parameters LOCATION_X_1 and LOCATION_Y_1 for NEARESTCAMERAS");
                }
                if (par != null && par.Value != null)
                {
                    text = text.Replace(value, (string)par.Value);
                    return;
                }
                var cameras = this.workflowManagerAgent.GetNearestCameras(y.Value, x.Value, this.config.TotalNearestCameras ?? 10);
                var cameraList = string.Join(",", cameras.Select(c => c.CameraID));
                text = text.Replace(value, cameraList);

                return;
            }

            // Same rules as NEARESTCAMERAS, but fills comma-joined controller ids from the
            // nearest-TLCS lookup.
            if (key.Equals("NEARESTTLCS", StringComparison.OrdinalIgnoreCase))
            {
                if (!x.HasValue || !y.HasValue)
                {
                    throw new Exception("Missing parameters LOCATION_X_1 and LOCATION_Y_1 for NEARESTTLCS");
                }
                if (par != null && par.Value != null)
                {
                    text = text.Replace(value, (string)par.Value);
                    return;
                }
                var tlcs = this.workflowManagerAgent.GetNearestTLCS(y.Value, x.Value, this.config.TotalNearestTlc ?? 10);
                var tlcList = string.Join(",", tlcs.Select(c => c.ControllerID));
                text = text.Replace(value, tlcList);

                return;
            }

            // A matched parameter with a null value passes null to Replace, which removes the
            // placeholder.
            if (par != null)
            {
                text = text.Replace(value, par.Value?.ToString());
                return;
            }

            // An empty key from "{{}}" is removed silently; any other unknown key is removed and
            // logged as a warning.
            if (string.IsNullOrWhiteSpace(key))
            {
                text = text.Replace(value, "");
                return;
            }

            text = text.Replace(value, "");
            Logger.Warn($"Missing parameter <{key}>");
        }
    }
}
