/*
 * Builds SituationMessage objects for notification use cases, taking each use case's type and
 * subtype codes from the configured NotificationConfigs. The user-unavailable path fills in the
 * user's full name from the notification agent. The workflow path loads the workflow instance
 * through the workflow agent and adds source and workflow parameters, plus task parameters when a
 * task id is given. Both paths return null when the use case has no configuration, and both set
 * the same fixed sender and an empty UsersId list.
 */
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using WorkflowManager.Config;
using System.Collections.Generic;

namespace WorkflowManager
{
    public class SituationMessageFactory : ISituationMessageFactory
    {
        private readonly IWorkflowManagerAgent agent;
        private readonly IWorkflowManagerConfiguration config;
        private readonly INotificationAgent notificationAgent;

        public SituationMessageFactory(IWorkflowManagerAgent agent, IWorkflowManagerConfiguration config, INotificationAgent notificationAgent)
        {
            this.agent = agent;
            this.config = config;
            this.notificationAgent = notificationAgent;
        }

        /// <summary>
        /// Build a new situation message for event "User unavailable".
        /// </summary>
        public SituationMessage BuildUserUnavailable(int userId)
        {
            // Only the first config whose UseCase matches is used; if none matches, the caller
            // gets null and no name lookup is made.
            var config = this.config.NotificationConfigs.FirstOrDefault(x => x.UseCase == NotificationUseCase.UserIsUnavailable);
            if (config == null)
            {
                return null;
            }

            var situationMessage = new SituationMessage
            {
                Sender = new Sender { Id = 1, Description = "WorkflowManager", Type = new SenderType { Name = "WorkflowManager", Description = "WorkflowManager" } },
                SituationTime = Clock.Now,
                TypeCode = config.SituationMessageType,
                SubTypeCode = config.SituationMessageSubType,
                Parameters = new List<Parameter>() { new Parameter("USERFULLNAME", this.notificationAgent.GetFullname(userId)) },
                UsersId = new List<int>()
            };

            return situationMessage;
        }

        /// <summary>
        /// Build a new situation message from a task workflow.
        /// </summary>
        public SituationMessage BuildFromTaskWorkflow(NotificationUseCase useCase, int? taskInstanceId, int? workflowInstanceId)
        {
            // The config check comes before the agent query, so an unconfigured use case never
            // reaches the workflow data.
            var config = this.config.NotificationConfigs.FirstOrDefault(x => x.UseCase == useCase);
            if (config == null)
            {
                return null;
            }

            // Both nullable ids are passed to the agent as given; only the first returned workflow
            // is used, and an empty result yields null.
            var workflow = agent.GetWorkflowInstances(workflowInstanceId, taskInstanceId).FirstOrDefault();
            if (workflow == null)
            {
                return null;
            }

            var situationMessage = new SituationMessage
            {
                Sender = new Sender { Id = 1, Description = "WorkflowManager", Type = new SenderType { Name = "WorkflowManager", Description = "WorkflowManager" } },
                SituationTime = Clock.Now,
                TypeCode = config.SituationMessageType,
                SubTypeCode = config.SituationMessageSubType,
                Parameters = new List<Parameter>() { new Parameter("SOURCEDESCRIPTION", workflow.SourceDescription), new Parameter("SOURCEID", workflow.SourceId), new Parameter("WORKFLOWINSTANCEID", workflow.WorkflowInstanceId) },
                UsersId = new List<int>()
            };

            // Task parameters are appended only when a task id was supplied, so a workflow-only
            // call produces three parameters and a call with a task id produces six.
            if (taskInstanceId != null)
            {
                // The task is looked up by its id within the loaded workflow's Tasks.
                var task = workflow.Tasks.FirstOrDefault(t => t.TaskInstanceId == taskInstanceId);

                situationMessage.Parameters.Add(new Parameter("TASKINSTANCEID", taskInstanceId));
                situationMessage.Parameters.Add(new Parameter("TASKNAME", task.TaskName));
                situationMessage.Parameters.Add(new Parameter("TASKDETAILS", task.Details));
            }

            return situationMessage;
        }
    }
}
