/*
 * Defines the JSON command bodies for handover, takeover, task and user-status operations. Each is
 * exposed as a POST action that hands the command unchanged to ITaskAssignmentManager and returns
 * its bool as a 200 result. The controller holds no state of its own, and every decision,
 * including what false means, is made by the injected manager. Only SaveTaskNote checks its input
 * before forwarding.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;

namespace WorkflowManager.Controllers
{
    /// <summary>
    /// Both accept commands have the same fields but stay separate types, so each action binds its
    /// own body. TaskInstanceId and WorkflowInstanceId are both nullable, and the controller does
    /// not check that either is set.
    /// </summary>
    public class AcceptHandoverCmd
    {
        public int NewUserId { get; set; }
        public int? TaskInstanceId { get; set; }
        public int? WorkflowInstanceId { get; set; }
        public System.DateTime RequestTimestamp { get; set; }
        public int RequestingUserId { get; set; }
    }

    public class AcceptTakeoverCmd
    {
        public int NewUserId { get; set; }
        public int? TaskInstanceId { get; set; }
        public int? WorkflowInstanceId { get; set; }
        public System.DateTime RequestTimestamp { get; set; }
        public int RequestingUserId { get; set; }
    }

    /// <summary>
    /// CloseTaskCmd and SkipTaskCmd use a non-nullable TaskInstanceId, so a body that omits it
    /// binds as 0 instead of failing.
    /// </summary>
    public class CloseTaskCmd
    {
        public int TaskInstanceId { get; set; }
        public int ResultId { get; set; }
        public string Note { get; set; }
    }

    public class RejectHandoverCmd : RejectHTOverCmd
    {
    }

    /// <summary>
    /// Shared body of both reject commands. The subclasses are empty, so they add nothing but a
    /// distinct parameter type for each route.
    /// </summary>
    public class RejectHTOverCmd
    {
        public int RequestingUserId { get; set; }
        public int? TaskInstanceId { get; set; }
        public int? WorkflowInstanceId { get; set; }
        public int NewUserId { get; set; }
    }


    public class RejectTakeoverCmd : RejectHTOverCmd
    {
    }

    public class RequestHandoverCmd : RequestHTOverCmd
    {
    }

    /// <summary>
    /// Shared body of both request commands. ScheduledTime, when set, is what ScheduledHTOverCache
    /// keys and releases the request by. RequestType holds a NotificationUseCase value.
    /// </summary>
    public class RequestHTOverCmd
    {
        public int? UserId { get; set; }
        public int? AreaId { get; set; }
        public int? TaskInstanceId { get; set; }
        public int? WorkflowInstanceId { get; set; }
        public int RequestingUserId { get; set; }
        public System.DateTime RequestTimestamp { get; set; }
        public string Note { get; set; }
        public System.DateTime? ScheduledTime { get; set; }
        public WorkflowManager.Config.NotificationUseCase RequestType { get; set; }
    }

    public class RequestTakeoverCmd : RequestHTOverCmd
    {
    }

    /// <summary>
    /// Inherits every AcceptHandoverCmd field and adds Note. The inherited TaskInstanceId is
    /// nullable, which is why SaveTaskNote checks it.
    /// </summary>
    public class SaveTaskNoteCmd : AcceptHandoverCmd
    {
        public string Note { get; set; }
    }

    public class SetUserStatusCmd
    {
        public int UserId { get; set; }
        public int UserStatusId { get; set; }
        public int ExpiredTime { get; set; }
        public bool AddExpirationMinutes { get; set; }
        public bool TerminateUnavailability { get; set; }
    }

    public class SkipTaskCmd
    {
        public int RequestingUserId { get; set; }
        public int TaskInstanceId { get; set; }
        public string Note { get; set; }
    }

    public class StartTaskCmd
    {
        public int TaskInstanceId { get; set; }
    }

    public class WorkflowController : HostedControllerBase
    {
        private readonly ITaskAssignmentManager taskAssignmentManager;

        /// <summary>
        /// The manager comes in through dependency injection and is the only collaborator; every
        /// action delegates to it.
        /// </summary>
        public WorkflowController( ITaskAssignmentManager taskAssignmentManager )
        {
            this.taskAssignmentManager = taskAssignmentManager;
        }

        /// <summary>
        /// The [action] token makes this route api/Workflow/RequestHandover, and every action below
        /// follows the same pattern. A plain bool returned here converts implicitly to a 200
        /// ActionResult.
        /// </summary>
        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors("allowAny")]
        public ActionResult<bool> RequestHandover( [FromBody]RequestHandoverCmd cmd )
        {
            // The controller adds no error mapping, so any exception thrown by the manager passes
            // on to the hosting pipeline.
            return taskAssignmentManager.RequestHandover(cmd);
        }


        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> AcceptHandover( [FromBody]AcceptHandoverCmd cmd )
        {
            return taskAssignmentManager.AcceptHandover(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> RejectHandover( [FromBody]RejectHandoverCmd cmd )
        {
            // Both reject actions take the shared RejectHTOverCmd fields, which carry no scheduled
            // time or note.
            return taskAssignmentManager.RejectHandover(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> RequestTakeover( [FromBody]RequestTakeoverCmd cmd )
        {
            // Takes the same RequestHTOverCmd shape as RequestHandover; only the manager method
            // differs.
            return taskAssignmentManager.RequestTakeover(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> AcceptTakeover( [FromBody]AcceptTakeoverCmd cmd )
        {
            return taskAssignmentManager.AcceptTakeover(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> RejectTakeover( [FromBody]RejectTakeoverCmd cmd )
        {
            return taskAssignmentManager.RejectTakeover(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> SkipTask( [FromBody]SkipTaskCmd cmd )
        {
            return taskAssignmentManager.SkipTask(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> StartTask( [FromBody]StartTaskCmd cmd )
        {
            // StartTaskCmd carries only TaskInstanceId, so starting a task needs nothing beyond
            // the id.
            return taskAssignmentManager.StartTask(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> CloseTask( [FromBody]CloseTaskCmd cmd )
        {
            // ResultId and Note reach the manager unvalidated; the controller checks no ranges.
            return taskAssignmentManager.CloseTask(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> SetUserStatus( [FromBody]SetUserStatusCmd cmd )
        {
            return taskAssignmentManager.SetUserStatus(cmd);
        }

        [HttpPost]
        [Route( "api/[controller]/[action]" )]
        [Consumes( "application/json" )] // Request format:
        [ProducesResponseType( typeof( bool ), 200 )] // Response format
        [EnableCors( "allowAny" )]
        public ActionResult<bool> SaveTaskNote( [FromBody]SaveTaskNoteCmd cmd )
        {
            // Stops a body without TaskInstanceId before the manager sees it, and sends the
            // required-field text back as a 400 response.
            if ( !cmd.TaskInstanceId.HasValue )
            {
                return BadRequest( "TaskInstanceId is required" );
            }
            return taskAssignmentManager.SaveTaskNote( cmd );
        }
    }
}
