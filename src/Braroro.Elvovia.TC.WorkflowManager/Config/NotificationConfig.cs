/*
 * Maps one notification use case to the situation message type and subtype it is sent with.
 */
using System.Collections.Concurrent;
using WorkflowManager.Controllers;

namespace WorkflowManager.Config
{
    public class NotificationConfig
    {
        public NotificationUseCase UseCase { get; set; }
        public int SituationMessageType { get; set; }
        public int SituationMessageSubType { get; set; }
    }
}
