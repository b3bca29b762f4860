/*
 * Holds handover or takeover requests that carry a scheduled time in a thread-safe dictionary.
 * Each request is keyed by that time to the minute plus its task or workflow id, and stays there
 * until it is removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WorkflowManager.Controllers;

namespace WorkflowManager.Config
{

    public class ScheduledHTOverCache : IScheduledHTOverCache
    {
        private ConcurrentDictionary<string, RequestHTOverCmd> dictScheduledReq;
        public ScheduledHTOverCache()
        {
            dictScheduledReq = new ConcurrentDictionary<string, RequestHTOverCmd>();
        }

        public void AddScheduledRequestIfNotExist(RequestHTOverCmd req)
        {
            var key = GetKey(req);

            // A request whose key is already present is dropped and the stored one is kept.
            if (!dictScheduledReq.ContainsKey(key))
                dictScheduledReq.TryAdd(key, req);
        }

        public void RemoveScheduledRequest(RequestHTOverCmd req)
        {
            var key = GetKey(req);

            if (dictScheduledReq.ContainsKey(key))
                dictScheduledReq.Remove(key, out _);
        }

        public bool ExistScheduledRequest(RequestHTOverCmd req)
        {
            var key = GetKey(req);

            if (dictScheduledReq.ContainsKey(key))
                return true;
            else
                return false;
        }

        public List<RequestHTOverCmd> GetAllRequests()
        {
            return dictScheduledReq.Values.ToList();
        }

        public List<RequestHTOverCmd> GetRequestsToSend() 
        {
            // Due means ScheduledTime at or before local now. A null ScheduledTime compares false,
            // so such requests are never returned here.
            return dictScheduledReq.Values.Where(f => f.ScheduledTime <= DateTime.Now).ToList();
        }

        private string GetKey(RequestHTOverCmd req)
        {
            // Seconds are dropped, so requests for task 42 at 14:05:10 and at 14:05:37 share a
            // key. TaskInstanceId wins over WorkflowInstanceId, and at least one must be set
            // because .Value throws on null.
            return $"{req.ScheduledTime?.ToString("yyyy-MM-dd HH:mm")} ** {req.TaskInstanceId ?? req.WorkflowInstanceId.Value}";
        }
    }
}
