/*
 * Lists the situations a notification can be raised for: each handover and takeover request
 * outcome, elapsed task and workflow timeouts, skipped tasks, and unavailable users.
 */
namespace WorkflowManager.Config
{
    public enum NotificationUseCase
    {
        HandoverRequested,
        HandoverAccepted,
        HandoverRejected,
        HandoverRequestElapsed,

        TakeoverRequested,
        TakeoverAccepted,
        TakeoverRejected,
        TakeoverRequestElapsed,

        TaskCompletionTimeoutElapsed,
        TaskReactionTimeoutElapsed,

        WorkflowCompletionTimeoutElapsed,
        TaskSkipped,
        UserIsUnavailable
    }
}
