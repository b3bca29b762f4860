/*
 * Carries out handover, takeover, task and user-status commands for workflows. Each public method
 * changes state through the workflow agent, builds a notification with the situation message
 * factory and sends it to the output queue, and writes audit entries through LogTaskAction and
 * LogWorkflowTaskInstances. Handover and takeover requests share one path: an unscheduled request
 * is sent at once by SendRequestHandoverTakeover. A scheduled one is stored as JSON on its task or
 * workflow record and added to the scheduled-request cache, and a timer later passes it back to
 * SendRequestHandoverTakeover. Audit failures are only logged and never change a method's result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TrafficEventManagerClient;

using WorkflowManager.Config;
using WorkflowManager.Controllers;
using System;
using Braroro.Elvovia.TC.Libs.DataLayer.EntityModels;

namespace WorkflowManager
{
	public class TaskAssignmentManager : ITaskAssignmentManager
	{
		private readonly INotificationAgent notificationAgent;
		private readonly IMessageBroker messageBroker;
		private readonly IWorkflowManagerConfiguration config;
		private readonly IWorkflowManagerAgent agent;
		private readonly ISituationMessageFactory situationMessageFactory;
		private readonly TrafficEventManagerWebClient temClient;
		private readonly IScheduledHTOverCache scheduledHTOverCache;

		public TaskAssignmentManager(INotificationAgent notificationAgent, IMessageBroker messageBroker, IWorkflowManagerConfiguration config, IWorkflowManagerAgent agent,
				ISituationMessageFactory situationMessageFactory,
				ITrafficEventManagerClientConfigs temClientConfig,
				IScheduledHTOverCache scheduledHTOverCache)
		{
			this.notificationAgent = notificationAgent;
			this.messageBroker = messageBroker;
			this.config = config;
			this.agent = agent;
			this.situationMessageFactory = situationMessageFactory;
			this.temClient = TrafficEventManagerWebClient.GetInstance(new OAuthTrafficEventManager(temClientConfig.OAuthConfig), temClientConfig.ClientConfig);
			this.scheduledHTOverCache = scheduledHTOverCache;
		}

		public bool RequestHandover(RequestHandoverCmd cmd)
		{
			return RequestHandoverTakeover(cmd);
		}

		public bool AcceptHandover(AcceptHandoverCmd cmd)
		{
			// For a handover the new user becomes the assignee, so NewUserId is passed twice. For
			// example, if user 5 hands a task to user 7 and 7 accepts, the task goes to 7 and user
			// 5 is notified.
			return AcceptHandoverTakeover(cmd.TaskInstanceId, cmd.WorkflowInstanceId, cmd.RequestingUserId, cmd.NewUserId, cmd.NewUserId, cmd.RequestTimestamp, NotificationUseCase.HandoverAccepted);
		}

		public bool RejectHandover(RejectHandoverCmd cmd)
		{
			// First throws when no instance matches. The factory may return null; the ?. calls
			// then skip the message, and the method logs and returns false.
			WorkflowInstance wi = this.agent.GetWorkflowInstances(cmd.WorkflowInstanceId, cmd.TaskInstanceId).First();
			SituationMessage rejectHandover = situationMessageFactory.BuildFromTaskWorkflow(NotificationUseCase.HandoverRejected, cmd.TaskInstanceId, cmd.WorkflowInstanceId);
			rejectHandover?.UsersId.Add(cmd.RequestingUserId);

			rejectHandover?.Parameters.Add(new Parameter("REQUESTINGUSERFULLNAME", notificationAgent.GetFullname(cmd.RequestingUserId)));
			rejectHandover?.Parameters.Add(new Parameter("NEWUSERFULLNAME", notificationAgent.GetFullname(cmd.NewUserId)));

			// The function code depends only on whether the command carries a workflow id, for
			// handovers as well as takeovers.
			LogTaskAction(cmd.TaskInstanceId, cmd.WorkflowInstanceId, "Reject", "Workflow", cmd.WorkflowInstanceId != null ? "WORKFLOW_TAKEOVER_WORKFLOW" : "WORKFLOW_TAKEOVER_TASK");
			LogWorkflowTaskInstances(new LogWorkflowTaskInstances().GetLogInstance(cmd.TaskInstanceId, wi, cmd.RequestingUserId, cmd.NewUserId, null, DateTime.Now, 0, null));
			return rejectHandover != null && messageBroker.Send(config.QueueOutput, new SituationCollection(rejectHandover));
		}

		public bool RequestTakeover(RequestTakeoverCmd cmd)
		{
			return RequestHandoverTakeover(cmd);
		}

		public bool AcceptTakeover(AcceptTakeoverCmd cmd)
		{
			// For a takeover the requesting user becomes the assignee. For example, if user 7 asks
			// for user 5's task and 5 accepts, the task goes to 7 and user 7 is notified.
			return AcceptHandoverTakeover(cmd.TaskInstanceId, cmd.WorkflowInstanceId, cmd.RequestingUserId, cmd.NewUserId, cmd.RequestingUserId, cmd.RequestTimestamp, NotificationUseCase.TakeoverAccepted);
		}

		public bool RejectTakeover(RejectTakeoverCmd cmd)
		{
			WorkflowInstance wi = this.agent.GetWorkflowInstances(cmd.WorkflowInstanceId, cmd.TaskInstanceId).First();
			SituationMessage rejectTakeover = situationMessageFactory.BuildFromTaskWorkflow(NotificationUseCase.TakeoverRejected, cmd.TaskInstanceId, cmd.WorkflowInstanceId);
			rejectTakeover?.UsersId.Add(cmd.RequestingUserId);

			rejectTakeover?.Parameters.Add(new Parameter("REQUESTINGUSERFULLNAME", notificationAgent.GetFullname(cmd.RequestingUserId)));
			rejectTakeover?.Parameters.Add(new Parameter("NEWUSERFULLNAME", notificationAgent.GetFullname(cmd.NewUserId)));

			// Unlike RejectHandover, the notification is sent before the audit entries are
			// written.
			bool result = rejectTakeover != null && messageBroker.Send(config.QueueOutput, new SituationCollection(rejectTakeover));
			
			LogTaskAction(cmd.TaskInstanceId, cmd.WorkflowInstanceId, "Reject", "Workflow", cmd.WorkflowInstanceId != null ? "WORKFLOW_TAKEOVER_WORKFLOW" : "WORKFLOW_TAKEOVER_TASK");
			LogWorkflowTaskInstances(new LogWorkflowTaskInstances().GetLogInstance(cmd.TaskInstanceId, wi, cmd.RequestingUserId, cmd.NewUserId, null, DateTime.Now, 0, null));
			return result;
		}

		public bool SkipTask(SkipTaskCmd cmd)
		{
			SituationMessage skipTask = situationMessageFactory.BuildFromTaskWorkflow(NotificationUseCase.TaskSkipped, cmd.TaskInstanceId);
			skipTask?.Parameters.Add(new Parameter("NOTE", cmd.Note));
			skipTask?.Parameters.Add(new Parameter("REQUESTINGUSERFULLNAME", notificationAgent.GetFullname(cmd.RequestingUserId)));
			
			// The skip is stored and logged before the notification; the result returned is only
			// the send result, false when there is no notification to send.
			agent.SkipTask(cmd.TaskInstanceId, cmd.Note);
			LogTaskAction(cmd.TaskInstanceId, null, "Skip", "Workflow", "WORKFLOW_TASK_OPERATION");
			return skipTask != null && messageBroker.Send(config.QueueOutput, new SituationCollection(skipTask));
		}

		public bool StartTask(StartTaskCmd cmd)
		{
			// The agent's result is returned whether or not the audit entry succeeds.
			bool result= agent.StartTask(cmd.TaskInstanceId);
			LogTaskAction(cmd.TaskInstanceId, null, "Start", "Workflow", "WORKFLOW_TASK_OPERATION");
			return result;
		}

		public bool CloseTask(CloseTaskCmd cmd)
		{
			bool result = agent.CloseTask(cmd.TaskInstanceId, cmd.ResultId, cmd.Note);
			LogTaskAction(cmd.TaskInstanceId, null, "Close", "Workflow", "WORKFLOW_TASK_OPERATION");
			return result;
		}

		public bool SetUserStatus(SetUserStatusCmd cmd)
		{
			bool result = agent.SetUserStatus(cmd.UserId, cmd.UserStatusId, cmd.ExpiredTime, cmd.AddExpirationMinutes, cmd.TerminateUnavailability);
			// A status that failed to save sends no notification.
			if (!result)
				return result;

			// Only the Unavailable status produces a notification, and its send result is ignored.
			if (cmd.UserStatusId == (int)UserStatusEnum.Unavailable)
			{
				SituationMessage situationMessage = situationMessageFactory.BuildUserUnavailable(cmd.UserId);
				if (situationMessage != null)
					messageBroker.Send(config.QueueOutput, new SituationCollection(situationMessage));
			}

			return result;
		}

		public bool SaveTaskNote(SaveTaskNoteCmd cmd)
		{
			// The instance is looked up by task id alone. First throws if the agent returns
			// nothing, while a missing task inside the instance returns false.
			TaskInstance ti = agent.GetWorkflowInstances(null, cmd.TaskInstanceId).First().Tasks.FirstOrDefault(t => t.TaskInstanceId == cmd.TaskInstanceId);
			if (ti == null)
				return false;
			// An unchanged note counts as success without writing to storage.
			if (ti.Note == cmd.Note)
				return true;
			ti.Note = cmd.Note;

			return agent.SaveTaskNote(ti);
		}

		public bool SendRequestHandoverTakeover(RequestHTOverCmd cmd)//Recibe aqui el cmd con la AreaId desde la cache
		{
			WorkflowInstance workflowInstance;
			int? newUserId;
			SituationMessage htOver;

			// A request found in the cache had been scheduled. Its stored schedule is overwritten
			// with a fixed time and empty JSON, and it is removed from the cache before anything
			// is sent, so later timer ticks do not pick it up again.
			if (scheduledHTOverCache.ExistScheduledRequest(cmd))//Si ya estaba en la cache -> eliminar el estado scheduled en la bd
			{
				if(cmd.TaskInstanceId != null)
				{
					// When both ids are present, the task id takes precedence.
					agent.UpdateScheduleStatusHTOverTask((int)cmd.TaskInstanceId, new DateTime(2000, 1, 1), "");
				}
				else
				{
					agent.UpdateScheduleStatusHTOverWorkflow((int)cmd.WorkflowInstanceId, new DateTime(2000, 1, 1), "");
				}
				scheduledHTOverCache.RemoveScheduledRequest(cmd); //Eliminar el cmd de la cache
			}

			// FirstOrDefault makes a missing instance return false instead of throwing; any stored
			// schedule has already been cleared by this point.
			workflowInstance = agent.GetWorkflowInstances(cmd.WorkflowInstanceId, cmd.TaskInstanceId).FirstOrDefault();
			if (workflowInstance == null)
				return false;

			newUserId = cmd.UserId;
			// An explicit UserId wins. Otherwise the agent picks a possible owner from the area,
			// the workflow template and the requesting user, and no candidate means nothing is
			// sent.
			newUserId ??= agent.GetPossibleOwnerId((int)cmd.AreaId, workflowInstance.WorkflowTemplateId, cmd.RequestingUserId);
			if (!newUserId.HasValue) //una vez revisada la cache, las tareas de la cache pueden tener un asignado pendiente ya
				return false;
			

			htOver = situationMessageFactory.BuildFromTaskWorkflow(cmd.RequestType, cmd.TaskInstanceId, cmd.WorkflowInstanceId);
			if (htOver == null)
				return false;
			// A task-only request drops any WORKFLOWINSTANCEID parameter the factory added.
			if (cmd.WorkflowInstanceId == null) htOver.Parameters.RemoveAll(p => p.Key.Equals("WORKFLOWINSTANCEID"));
			// REQUESTTIMESTAMP is converted to UTC first, so the K specifier writes a trailing
			// "Z".
			htOver.Parameters.AddRange(new List<Parameter>()
				{
					new Parameter("NEWUSERID", newUserId),
					new Parameter("REQUESTINGUSERID", cmd.RequestingUserId),
					new Parameter("REQUESTINGUSERFULLNAME", notificationAgent.GetFullname(cmd.RequestingUserId)),
					new Parameter("NOTE", cmd.Note),
					new Parameter("REQUESTTIMESTAMP", cmd.RequestTimestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture))
				});
			// The chosen new user is the recipient of the request notification.
			htOver.UsersId.Add((int)newUserId);

			bool result = messageBroker.Send(config.QueueOutput, new SituationCollection(htOver));

			// Both audit entries are written whatever the send returned.
			LogWorkflowTaskInstances(new LogWorkflowTaskInstances().GetLogInstance(cmd.TaskInstanceId, workflowInstance, cmd.RequestingUserId, newUserId, cmd.RequestTimestamp));
			LogTaskAction(cmd.TaskInstanceId, cmd.WorkflowInstanceId, "Request", "Workflow", cmd.WorkflowInstanceId != null ? "WORKFLOW_TAKEOVER_WORKFLOW" : "WORKFLOW_TAKEOVER_TASK");
			return result;
		}

		private bool RequestHandoverTakeover(RequestHTOverCmd cmd)
		{
			bool result = false;
			
			// A null ScheduledTime means the request is sent immediately.
			if (cmd.ScheduledTime == null)
				result = SendRequestHandoverTakeover(cmd);
			else
			{
				// The JSON is stored with the schedule time. CheckScheduledHTOverTask deserializes
				// stored request JSON back into RequestHTOverCmd when it starts.
				string cmdJson = System.Text.Json.JsonSerializer.Serialize(cmd);

				if (cmd.TaskInstanceId != null)
				{
					Logger.Debug($"Request {(cmd.RequestType == NotificationUseCase.HandoverRequested ? "handover":"takeover")} task scheduled for {cmd.ScheduledTime.Value.ToString("yyyy-MM-dd HH:mm")}. ID={cmd.TaskInstanceId.Value}");
					result = agent.UpdateScheduleStatusHTOverTask((int)cmd.TaskInstanceId, (DateTime)cmd.ScheduledTime, cmdJson);
				}
				else
				{
					Logger.Debug($"Request {(cmd.RequestType == NotificationUseCase.HandoverRequested ? "handover":"takeover")} workflow scheduled for {cmd.ScheduledTime.Value.ToString("yyyy-MM-dd HH:mm")}. ID={cmd.WorkflowInstanceId.Value}");
					result = agent.UpdateScheduleStatusHTOverWorkflow((int)cmd.WorkflowInstanceId, (DateTime)cmd.ScheduledTime, cmdJson);
				}
				// The request is cached even when the storage update returned false. For scheduled
				// requests the result reflects the storage update, not a send.
				scheduledHTOverCache.AddScheduledRequestIfNotExist(cmd);
			}
			return result;

		}

		/// <summary>
		/// The user the request was sent to accepted it: the task, or the workflow, passes to
		/// assigneeId and the requesting user is notified.
		/// </summary>
		private bool AcceptHandoverTakeover(int? taskInstanceId, int? workflowInstanceId, int requestingUserId, int newUserId, int assigneeId, DateTime requestTimestamp, NotificationUseCase useCase)
		{
			// First throws before any notification is built or any state changes.
			WorkflowInstance wi = this.agent.GetWorkflowInstances(workflowInstanceId, taskInstanceId).First();
			SituationMessage accept = situationMessageFactory.BuildFromTaskWorkflow(useCase, taskInstanceId, workflowInstanceId);
			accept?.UsersId.Add(requestingUserId);

			accept?.Parameters.Add(new Parameter("REQUESTINGUSERFULLNAME", notificationAgent.GetFullname(requestingUserId)));
			accept?.Parameters.Add(new Parameter("NEWUSERFULLNAME", notificationAgent.GetFullname(newUserId)));

			// The user-action entry goes to the assignee the command took the work from.
			LogTaskAction(taskInstanceId, workflowInstanceId, "Accept", "Workflow", workflowInstanceId != null ? "WORKFLOW_TAKEOVER_WORKFLOW" : "WORKFLOW_TAKEOVER_TASK");
			// When the assignee update fails, the method returns false with no instance log and no
			// notification; the user-action entry is already written.
			if (!agent.UpdateAssignee(taskInstanceId, workflowInstanceId, assigneeId))
				return false;

			LogWorkflowTaskInstances(new LogWorkflowTaskInstances().GetLogInstance(taskInstanceId, wi, requestingUserId, newUserId, requestTimestamp, DateTime.Now, 1, null));
			return accept != null && messageBroker.Send(config.QueueOutput, new SituationCollection(accept));
		}

		private void LogTaskAction(int? taskInstanceId, int? workflowInstanceId, string actionName, string actionType, string functionCode)
		{
			try
			{
				WorkflowInstance wi = this.agent.GetWorkflowInstances(workflowInstanceId, taskInstanceId).First();

				// The audit entry is recorded against the task's current assignee, or against the
				// workflow's owner for a workflow-level command.
				int? originalAssignee = taskInstanceId != null ? wi.Tasks.First(t => t.TaskInstanceId == taskInstanceId).AssigneeId : wi.OwnerId;

				string taskName = null;
				List<Parameter> parameters = new List<Parameter>(1) { new Parameter("SourceId", wi.SourceId) };
				// SourceId is always sent, and TaskName only for task-level commands.
				if (taskInstanceId != null)
				{
					taskName = wi.Tasks.First(t => t.TaskInstanceId == taskInstanceId)?.TaskName;
					parameters.Add(new Parameter("TaskName", taskName));
				}

				// A null assignee makes the cast throw, and the catch below logs it.
				if (!agent.LogUserAction((int)originalAssignee, functionCode, actionType, actionName, parameters))
				{
					Logger.Error("Error logging user action");
				}
			}
			catch (Exception e)
			{
				// Only the exception message is logged, and the caller continues normally.
				Logger.Error(e.Message);
			}
		}

		private void LogWorkflowTaskInstances(LogWorkflowTaskInstances logTaskInstances)
		{
			try
			{
				// A false result and an exception are both only logged.
				if (!agent.LogWorkflowTaskInstances(logTaskInstances))
				{
					Logger.Error("Error logging Workflow/task action");
				}
			}
			catch (Exception e)
			{
				Logger.Error(e.Message);
			}
		}

	}
}
