/*
 * Declares builders of SituationMessage notifications, either from a NotificationUseCase with
 * optional task and workflow instance ids or for one unavailable user.
 */
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using WorkflowManager.Config;

namespace WorkflowManager
{
    public interface ISituationMessageFactory
    {
        SituationMessage BuildFromTaskWorkflow(NotificationUseCase useCase, int? taskInstanceId, int? workflowInstanceId = null);

        SituationMessage BuildUserUnavailable(int userId);
    }
}
