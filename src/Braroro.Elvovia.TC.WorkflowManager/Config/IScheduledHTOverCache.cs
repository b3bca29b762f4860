/*
 * Declares a store of RequestHTOverCmd requests. Callers can add a request only when it is not
 * already present, remove it, check for it, list all requests or list those to send.
 */
using WorkflowManager.Controllers;
using System.Collections.Generic;

namespace WorkflowManager.Config
{
    public interface IScheduledHTOverCache
    {
        void AddScheduledRequestIfNotExist(RequestHTOverCmd req);

        void RemoveScheduledRequest(RequestHTOverCmd req);

        bool ExistScheduledRequest(RequestHTOverCmd req);

        List<RequestHTOverCmd> GetAllRequests();

        List<RequestHTOverCmd> GetRequestsToSend();
    }
}
