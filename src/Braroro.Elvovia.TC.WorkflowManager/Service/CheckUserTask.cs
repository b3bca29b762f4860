/*
 * Runs a background check that, when the user-task configuration is enabled, starts a base-class
 * timer with the configured TimeoutService value. On each elapsed tick it asks the workflow agent
 * for offline user statuses and sends each one back to be updated, logging any failure instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using WorkflowManager.Config;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;

namespace WorkflowManager.Service
{
    class CheckUserTask : HostedServiceBase
    {
        private readonly IUserTaskConfiguration _userTaskConfiguration;
        private readonly IWorkflowManagerAgent workflowManagerAgent;

        public CheckUserTask(IUserTaskConfiguration userTaskConfiguration, IWorkflowManagerAgent workflowManagerAgent)
        {
            _userTaskConfiguration = userTaskConfiguration;
            this.workflowManagerAgent = workflowManagerAgent;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, no timer starts and ExecuteAsync still completes at once, so the
            // service does nothing.
            if (_userTaskConfiguration.Enabled)
            {
                StartTimer(_userTaskConfiguration.TimeoutService);
            }

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            try
            {
                IEnumerable<UserStatus> lstUserOffline = workflowManagerAgent.SelectUserStatusOffline();
                // Records are updated one at a time; an empty result updates nothing.
                foreach (UserStatus userStatus in lstUserOffline)
                {
                    workflowManagerAgent.UpdateUserStatusOffline(userStatus);
                }
            }
            catch (Exception exc)
            {
                // A failed query or update ends the rest of this pass but is only logged, so the
                // exception does not escape the timer callback.
                Logger.Error(exc, $"Error in {nameof(CheckUserTask)}");
            }
        }
    }
}
