/*
 * Binds the WorkflowManager config section read by the service's controllers and timers. It holds
 * queue names, the timeout-scan timer, notification mappings, handover and takeover timeouts, the
 * routing engine address and optional nearest-device counts.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System.Collections.Generic;
using WorkflowManager.Controllers;

namespace WorkflowManager.Config
{

    [ConfigSection( "WorkflowManager" )]
    public class WorkflowManagerConfiguration : IWorkflowManagerConfiguration
    {
        #region IWorkflowManagerConfiguration Members

        public string QueueInput { get; set; }

        /// <summary>
        /// TaskTimeoutService sends its batched timeout notifications to this queue.
        /// </summary>
        public string QueueOutput { get; set; }

        public TimerOptions TimeoutService { get; set; }

        public IEnumerable<NotificationConfig> NotificationConfigs { get; set; }

        public int HandoverTimeoutSeconds { get; set; }

        public int TakeoverTimeoutSeconds { get; set; }
        public string BaseUriRoutingEngine { get; set; }

        public int? TotalNearestCameras { get; set; }
        public int? TotalNearestVms { get; set; }
        public int? TotalNearestTlc { get; set; }

        #endregion IWorkflowManagerConfiguration Members
    }
}
