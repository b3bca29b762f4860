/*
 * Holds the service base URI and a string-to-string Endpoints map, the shape that GetValueOrKey
 * accepts.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using TrafficEventManagerClient.Dto;

namespace Braroro.Elvovia.TrafficEventManagerClient
{
    public class TrafficEventManagerClientConfig
    {
        public string BaseUri { get; set; }
        public Dictionary<string, string> Endpoints { get; set; }
    }
}
