// Stand-in for the Traffic Event Manager and its sign-in service, which are not available here.
// POST /token grants a random token, by password grant, to the user of SignIn:Username and
// SignIn:Password only (401 otherwise). POST /{operation}?token=... checks the token (401), then
// runs the operation on events kept in memory by event code: create operations add, the others
// change the stored event and answer from it (false where it does not exist); EventInstances
// answers the stored events asked for.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves both the sign-in and the event operations from one process, and keeps tokens and events
// only in memory, so both are lost when it stops.
var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
var tokens = new ConcurrentDictionary<string, bool>();
var events = new Dictionary<string, JsonObject>();
var nextInstanceId = 1;

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "password" || form["username"] != app.Configuration["SignIn:Username"] || form["password"] != app.Configuration["SignIn:Password"])
    {
        return Results.Unauthorized();
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = true;
    // The token never expires here, although the answer gives expires_in of 300 seconds, and the
    // refresh token is not stored, so only a new password grant gives a token; an OAuth 2.0 server
    // is expected to refuse an access token once its lifetime has passed.
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 300, refresh_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), refresh_expires_in = 1800 });
});

app.MapPost("/{operation}", async (string operation, string? token, HttpRequest request) =>
{
    if (token == null || !tokens.ContainsKey(token))
    {
        return Results.Unauthorized();
    }

    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
    lock (events)
    {
        var result = Run(operation, body);
        return result == null ? Results.NotFound() : Results.Json(result);
    }
});

app.Run();

// The answer of the operation, or null for an unknown operation.
object? Run(string operation, JsonObject body)
{
    var code = (string?)body["eventCode"];
    var stored = code != null && events.ContainsKey(code) ? events[code] : null;
    switch (operation)
    {
        case "CreateEvent":
            if (stored != null || code == null)
            {
                return false;
            }

            Copy(body, Add(code));
            return true;
        case "CreateEventInstance":
        case "Update":
            var created = operation == "CreateEventInstance" && code != null ? Add(code) : stored;
            if (created != null)
            {
                Copy(body, created);
                created["TypeId"] = body["eventTypeId"]?.DeepClone();
                created["SubTypeId"] = body["eventSubtypeId"]?.DeepClone();
                created["AssigneeUserId"] = body["eventAssigneeId"]?.DeepClone();
                created["UpdateTime"] = body["updateTime"]?.DeepClone() ?? DateTime.Now;
            }

            return new { InstanceId = (int?)created?["EventInstanceId"], IsSuccess = created != null, EventCode = code };
        case "CreateParametersInstance":
        case "UpdateParametersInstance":
            var instance = events.Values.FirstOrDefault(e => (int?)e["EventInstanceId"] == (int?)body["evtInstanceId"]);
            return instance != null && (instance["Parameters"] = body.DeepClone()) != null;
        case "UpdateAssigneeEventOverview":
            return Change(stored, "AssigneeUserId", body["eventAssigneeId"]);
        case "Discard":
            return Change(stored, "Valid", 0);
        case "Merge":
            return events.ContainsKey((string?)body["eventMerge"] ?? string.Empty) && Change(stored, "MergedInto", body["eventMerge"]);
        case "DiscardMergeEvent":
        case "RollBackMerge":
            return Change(stored, "MergedInto", null);
        case "TerminateEventOverview":
            return Change(stored, "Status", "T");
        case "Terminate":
            return Change(stored, "Status", body["status"]) && Change(stored, "Archived", body["archived"]);
        case "TerminateOrCloseEvent":
            return Change(stored, "Status", (bool?)body["isTerminated"] == true ? "T" : "C");
        case "EscalateEvent":
            return Change(stored, "EscalationReason", body["reason"]);
        case "Export":
            return stored != null;
        case "EvtScenarioCreateEvt":
            var newCode = $"SCN-{nextInstanceId}";
            Add(newCode);
            return new { EventCode = newCode };
        case "EvtScenarioCreateEvtInstance":
            var model = body["eventModel"]?.AsObject() ?? new JsonObject();
            var scenarioEvent = Add((string?)body["newEventCode"] ?? $"SCN-{nextInstanceId}");
            Copy(model, scenarioEvent);
            scenarioEvent["TypeId"] = model["eventTypeId"]?.DeepClone();
            scenarioEvent["SubTypeId"] = model["eventSubtypeId"]?.DeepClone();
            scenarioEvent["StartTime"] = body["startTime"]?.DeepClone();
            scenarioEvent["StopTime"] = body["evtStopTime"]?.DeepClone();
            return (int)scenarioEvent["EventInstanceId"]!;
        case "EvtScenarioArchiveOldEvtInstance":
            return Change(events.Values.FirstOrDefault(e => (int?)e["EventInstanceId"] == (int?)body["oldEventInstance"]), "Archived", 1);
        case "NotifyUpdates":
            return body["EventCodes"]?.AsArray().All(c => events.ContainsKey((string?)c ?? string.Empty)) ?? false;
        case "EventInstances":
            var codes = body["EventCodes"]?.AsArray().Select(c => (string?)c).ToList();
            var found = events.Values.Where(e => codes == null || codes.Count == 0 || codes.Contains((string?)e["EventCode"])).ToList();
            return new { Success = true, Errors = Array.Empty<string>(), Value = new { Events = found, IsUpdate = false } };
        default:
            return null;
    }
}

// Stores a new event under the code, with a new instance id; an earlier one is replaced.
JsonObject Add(string code)
{
    var e = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
    e["EventCode"] = code;
    e["EventInstanceId"] = nextInstanceId++;
    e["Status"] = "A";
    events[code] = e;
    return e;
}

// Copies the body's non-null fields onto the event; field names match the event's, ignoring case.
void Copy(JsonObject from, JsonObject to)
{
    foreach (var (key, value) in from)
    {
        if (key != "eventCode" && value != null)
        {
            to[key] = value.DeepClone();
        }
    }
}

bool Change(JsonObject? e, string field, JsonNode? value)
{
    if (e != null)
    {
        e[field] = value?.DeepClone();
    }

    return e != null;
}
