/*
 * Runs on a timer and raises notifications for tasks whose completion or reaction timeout has
 * elapsed, and for workflows whose completion timeout has elapsed. Each tick builds one situation
 * message per item, writes a timeout log entry, then sends the messages in batches to the output
 * queue. An item's deduplication key is stored in sentCache only after its batch is sent, so later
 * ticks skip items already notified. Items whose send failed are retried on the next tick.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Notifications;
using Braroro.Elvovia.TC.Libs.DataLayer.WorkflowManager;
using Braroro.Elvovia.TC.Libs.DataModels.Notifications;
using Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager;
using Braroro.Elvovia.TC.Libs.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WorkflowManager.Config;
using DataModels = Braroro.Elvovia.TC.Libs.DataModels;
namespace WorkflowManager.Service
{
    internal class TaskTimeoutService : HostedServiceBase
    {
        private readonly INotificationAgent notificationAgent;
        private readonly IWorkflowManagerConfiguration config;
        private readonly IWorkflowManagerAgent agent;
        private readonly ISituationMessageFactory situationMessageFactory;
        private readonly IMessageBroker messageBroker;
        /// <summary>
        /// Deduplication keys of sent messages, oldest first. It is shared across timer ticks and
        /// never cleared, only trimmed.
        /// </summary>
        private readonly List<string> sentCache = new List<string>();

        public TaskTimeoutService( INotificationAgent notificationAgent, IWorkflowManagerConfiguration config, IWorkflowManagerAgent agent, ISituationMessageFactory situationMessageFactory, IMessageBroker messageBroker )
        {
            this.notificationAgent = notificationAgent;
            this.config = config;
            this.agent = agent;
            this.situationMessageFactory = situationMessageFactory;
            this.messageBroker = messageBroker;
        }

        /// <summary>
        /// Only starts the timer and returns at once; all the work happens in OnTimerElapsed on
        /// each tick.
        /// </summary>
        protected override Task ExecuteAsync( CancellationToken cancellationToken )
        {
            StartTimer( config.TimeoutService );
            return Task.CompletedTask;
        }


        protected override void OnTimerElapsed( object state )
        {
            var msgList = new List<SituationMessage>();
            // Per-tick lookup of workflows fetched for completion-timed-out tasks, so the reaction
            // loop can reuse them instead of querying again.
            var workflowsForTasks = new Dictionary<int, WorkflowInstance>();

            foreach ( var task in agent.GetTimeoutTasks() )
            {
                // The key includes the timeout kind, so a task can be notified once for completion
                // and once for reaction.
                var serviceName = $"WorkflowManager_TaskCompletionTimeoutElapsed_{task.TaskInstanceId}";

                if ( !sentCache.Contains( serviceName ) )
                {
                    // First() requires the task to belong to a workflow and throws otherwise. The
                    // workflow is cached before the null-message check, so it is reused even when
                    // no message is built.
                    var workflow = agent.GetWorkflowInstances( taskInstanceId: task.TaskInstanceId ).First();
                    workflowsForTasks.Add( task.TaskInstanceId, workflow );

                    var situationMessage =
                        situationMessageFactory.BuildFromTaskWorkflow( NotificationUseCase.TaskCompletionTimeoutElapsed, task.TaskInstanceId );

                    // A use case with no notification configured is not notified.
                    if ( situationMessage == null )
                    {
                        continue;
                    }

                    situationMessage.UsersId.Add( task.AssigneeId );
                    situationMessage.UsersId.Add( workflow.OwnerId );
                    situationMessage.DeduplicationKey = serviceName;
                    situationMessage.Parameters.Add( new DataModels.Parameter( "ASSIGNEEFULLNAME", notificationAgent.GetFullname( task.AssigneeId ) ) );
                    msgList.Add( situationMessage );

                    // The log entry is written when the message is built, before it is sent. An
                    // item whose batch fails is therefore rebuilt and logged again on the next
                    // tick.
                    agent.LogWorkflowTaskInstances( new LogWorkflowTaskInstances().
                        GetLogTaskInstances( task, null, null, null, DateTime.Now, null, TimeoutType.Completion.ToString() ) );
                }
            }

            foreach ( var task in agent.GetReactionTimeoutTasks() )
            {
                var serviceName = $"WorkflowManager_TaskReactionTimeoutElapsed_{task.TaskInstanceId}";

                if ( !sentCache.Contains( serviceName ) )
                {
                    // Reuses the workflow from the completion loop when a task timed out both
                    // ways. For example, task 7 appearing in both lists is looked up only once.
                    var workflow = workflowsForTasks.ContainsKey( task.TaskInstanceId ) ?
                        workflowsForTasks[task.TaskInstanceId] :
                        agent.GetWorkflowInstances( taskInstanceId: task.TaskInstanceId ).First();

                    var situationMessage =
                        situationMessageFactory.BuildFromTaskWorkflow( NotificationUseCase.TaskReactionTimeoutElapsed, task.TaskInstanceId );

                    if ( situationMessage == null )
                    {
                        continue;
                    }

                    situationMessage.UsersId.Add( task.AssigneeId );
                    situationMessage.UsersId.Add( workflow.OwnerId );
                    situationMessage.DeduplicationKey = serviceName;
                    situationMessage.Parameters.Add( new DataModels.Parameter( "ASSIGNEEFULLNAME", notificationAgent.GetFullname( task.AssigneeId ) ) );
                    msgList.Add( situationMessage );

                    agent.LogWorkflowTaskInstances( new LogWorkflowTaskInstances().
                        GetLogTaskInstances( task, null, null, null, DateTime.Now, null, TimeoutType.Reaction.ToString() ) );
                }
            }

            foreach ( var workflow in agent.GetTimeoutWorkflows() )
            {
                var serviceName = $"WorkflowManager_WorkflowCompletionTimeoutElapsed_{workflow.WorkflowInstanceId}";

                if ( !sentCache.Contains( serviceName ) )
                {
                    // Reloads the workflow instance to read its owner, who receives the message.
                    // For workflows the ASSIGNEEFULLNAME parameter therefore carries the owner's
                    // name.
                    var workflowForConfig = agent.GetWorkflowInstances( workflow.WorkflowInstanceId ).First();

                    var situationMessage =
                        situationMessageFactory.BuildFromTaskWorkflow( NotificationUseCase.WorkflowCompletionTimeoutElapsed, null, workflow.WorkflowInstanceId );

                    if ( situationMessage == null )
                    {
                        continue;
                    }

                    situationMessage.UsersId.Add( workflowForConfig.OwnerId );
                    situationMessage.DeduplicationKey = serviceName;
                    situationMessage.Parameters.Add( new DataModels.Parameter( "ASSIGNEEFULLNAME", notificationAgent.GetFullname( workflowForConfig.OwnerId ) ) );
                    msgList.Add( situationMessage );

                    agent.LogWorkflowTaskInstances( new LogWorkflowTaskInstances().
                        GetLogWorkflowInstances( workflow.WorkflowInstanceId, workflow.OwnerId, null, null, null, DateTime.Now, null, TimeoutType.Completion.ToString() ) );
                }
            }

            // Groups messages into at most 50 per send, so 120 messages go out as sends of 50, 50
            // and 20.
            var batches = msgList.Batch( 50 );

            foreach ( var batch in batches )
            {
                var collection = new SituationCollection( batch );

                // Keys are cached only when the broker reports success, so a failed batch leaves
                // its items eligible on the next tick.
                if ( messageBroker.Send( config.QueueOutput, collection ) )
                {
                    sentCache.AddRange( batch.Select( x => x.DeduplicationKey ) );
                }
            }

            // Ограничиваем размер кэша по количеству отправленных событий
            if ( sentCache.Count > 10000 )
            {
                // Drops the oldest keys from the front, because AddRange appends. At 10,030
                // entries the first 30 go, and those items can be notified again if they are still
                // timed out.
                sentCache.RemoveRange( 0, sentCache.Count - 10000 );
            }
        }

    }


}
