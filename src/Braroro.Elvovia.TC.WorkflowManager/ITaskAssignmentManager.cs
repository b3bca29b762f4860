/*
 * Declares the task assignment operations. These cover handover and takeover requests with accept
 * and reject, skipping, starting and closing tasks, setting user status, saving task notes and
 * sending a handover or takeover request. Each operation takes one command object and returns a
 * bool result.
 */
using WorkflowManager.Controllers;

namespace WorkflowManager
{
    public interface ITaskAssignmentManager
    {
        bool AcceptHandover(AcceptHandoverCmd cmd);

        bool RejectHandover(RejectHandoverCmd cmd);

        bool RequestHandover(RequestHandoverCmd cmd);

        bool AcceptTakeover(AcceptTakeoverCmd cmd);

        bool RejectTakeover(RejectTakeoverCmd cmd);

        bool RequestTakeover(RequestTakeoverCmd cmd);

        bool SkipTask(SkipTaskCmd cmd);

        bool StartTask(StartTaskCmd cmd);

        bool CloseTask(CloseTaskCmd cmd);

        bool SetUserStatus(SetUserStatusCmd cmd);

        bool SaveTaskNote(SaveTaskNoteCmd cmd);

        /// <summary>
        /// Takes the same RequestHTOverCmd type that IScheduledHTOverCache stores.
        /// </summary>
        bool SendRequestHandoverTakeover(RequestHTOverCmd cmd);
    }
}
