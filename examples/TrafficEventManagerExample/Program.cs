using System;
using System.Collections.Generic;
using System.IO;
using Braroro.Elvovia.TrafficEventManagerClient;
using Newtonsoft.Json.Linq;
using TrafficEventManagerClient.Dto;

namespace TrafficEventManagerExample
{
    /// <summary>
    /// Signs in to the Traffic Event Manager, creates an event, assigns it, reads it back and
    /// terminates it, printing each answer. The settings file is the first argument, else
    /// settings.json beside the program.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json")));
            var client = TrafficEventManagerWebClient.GetInstance(
                new OAuthTrafficEventManager(settings["OAuthConfig"].ToObject<OAuthConfig>()),
                settings["ClientConfig"].ToObject<TrafficEventManagerClientConfig>());

            var eventCode = $"EXAMPLE-{DateTime.Now:yyyyMMddHHmmss}";
            Console.WriteLine($"CreateEvent {eventCode}: {client.CreateEvent(eventCode, DateTime.Now, 0, false)}");
            Console.WriteLine($"UpdateAssigneeEventOverview to user 7: {client.UpdateAssigneeEventOverview(-1, eventCode, 7)}");
            var result = client.GetEventInstances(new EvtQuery { EventCodes = new List<string> { eventCode } });
            foreach (var e in result.Value.Events)
            {
                Console.WriteLine($"GetEventInstances: {e.EventCode} instance {e.EventInstanceId} assignee {e.AssigneeUserId} status {e.Status}");
            }

            Console.WriteLine($"Terminate: {client.Terminate(eventCode, 'T', 1)}");
        }
    }
}
