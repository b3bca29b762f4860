/*
 * Loads scheduled handover and takeover requests from storage into the scheduled-request cache
 * when the service starts, then starts a timer that passes cached requests back to the task
 * assignment manager for sending. When the configuration is disabled, nothing is loaded and no
 * timer starts. A record whose JSON cannot be deserialized is logged as a warning and skipped, so
 * the remaining records still load. The cache is the only state that startup and the timer share.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using System.Threading;
using System.Threading.Tasks;

using WorkflowManager.Config;

using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using System;
using WorkflowManager.Controllers;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;
using System.Text.Json;

namespace WorkflowManager.Service
{
	class CheckScheduledHTOverTask : HostedServiceBase
	{
		readonly IScheduledHTOverTaskConfiguration scheduledHTOverTaskConfiguration;
		readonly IScheduledHTOverCache scheduledHTOverCache;
		readonly ITaskAssignmentManager taskAssignmentManager;
		readonly IWorkflowManagerAgent agent;
		public CheckScheduledHTOverTask(IScheduledHTOverTaskConfiguration scheduledHTOverTaskConfiguration, 
										IScheduledHTOverCache scheduledHTOverCache,
										ITaskAssignmentManager taskAssignmentManager,
										IWorkflowManagerAgent agent)
		{
			this.scheduledHTOverTaskConfiguration = scheduledHTOverTaskConfiguration;
			this.scheduledHTOverCache = scheduledHTOverCache;
			this.taskAssignmentManager = taskAssignmentManager;
			this.agent = agent;
		}

		protected override Task ExecuteAsync(CancellationToken cancellationToken)
		{
			if (scheduledHTOverTaskConfiguration.Enabled)
			{
				// Each stored record holds the request serialized as JSON.
				// AddScheduledRequestIfNotExist keeps a request that is already cached from being
				// added twice.
				foreach (OpenScheduledHTOverRequest record in agent.SelectOpenScheduledHTOverRequest())
				{
					try
					{
						RequestHTOverCmd cmd = JsonSerializer.Deserialize<RequestHTOverCmd>(record.ScheduledHTOverRequestJSON);
						scheduledHTOverCache.AddScheduledRequestIfNotExist(cmd);
					}
					catch (Exception e)
					{
						Logger.Warn(e, "Deserializing JSON RequestHTOverCmd.");
					}
				}

				// The timer starts only after the loop ends, so the first tick already sees every
				// request that loaded.
				StartTimer(scheduledHTOverTaskConfiguration.TimeoutService);
			}
			return Task.CompletedTask;
		}

		protected override void OnTimerElapsed(object state)
		{
			try
			{
				// SendRequestHandoverTakeover removes each request it handles from the cache. An
				// exception stops the rest of this tick's sends, but the next tick still runs.
				foreach (RequestHTOverCmd cmd in scheduledHTOverCache.GetRequestsToSend()) //Proceso de Handover o Takeover
				{
					taskAssignmentManager.SendRequestHandoverTakeover(cmd);
				}

			}
			catch (Exception e)
			{
				Logger.Error(e, "Error in OnTimerElapsed");
			}
		}
	}
}
