using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WorkflowManager.Controllers;

namespace WorkflowManager.Config
{

    public class ScheduledHTOverCache : IScheduledHTOverCache
    {
        private ConcurrentDictionary<string, RequestHTOverCmd> dictScehduledReq;
        public ScheduledHTOverCache()
        {
            dictScehduledReq = new ConcurrentDictionary<string, RequestHTOverCmd>();
        }

        public void AddScheduledRequestIfNotExist(RequestHTOverCmd req)
        {
            var key = GetKey(req);

            if (!dictScehduledReq.ContainsKey(key))
                dictScehduledReq.TryAdd(key, req);
        }

        public void RemoveScheduledRequest(RequestHTOverCmd req)
        {
            var key = GetKey(req);

            if (dictScehduledReq.ContainsKey(key))
                dictScehduledReq.Remove(key, out RequestHTOverCmd req1);
        }

        public bool ExistScheduledRequest(RequestHTOverCmd req)
        {
            var key = GetKey(req);

            if (dictScehduledReq.ContainsKey(key))
                return true;
            else
                return false;
        }

        public List<RequestHTOverCmd> GetAllRequests()
        {
            return dictScehduledReq.Values.ToList();
        }

        public List<RequestHTOverCmd> GetRequestsToSend() 
        {
            return dictScehduledReq.Values.Where(f => f.ScheduledTime <= DateTime.Now).ToList();
        }

        private string GetKey(RequestHTOverCmd req)
        {
            return $"{req.ScheduledTime?.ToString("yyyy-MM-dd HH:mm")} ** {req.TaskInstanceId ?? req.WorkflowInstanceId.Value}";
        }
    }
}
