/*
 * Declares the workflow manager's settings: input and output queue names, a service timer,
 * notification configs, handover and takeover timeouts, the routing engine base URI and optional
 * nearest-device counts.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace WorkflowManager.Config
{
    public interface IWorkflowManagerConfiguration
    {
        string QueueInput { get; }
        string QueueOutput { get; }
        TimerOptions TimeoutService { get; }
        /// <summary>
        /// Notification config for notification use cases
        /// </summary>
        IEnumerable<NotificationConfig> NotificationConfigs { get; }
        /// <summary>
        /// These timeouts are plain integer seconds, unlike TimeoutService, which uses
        /// TimerOptions.
        /// </summary>
        int  HandoverTimeoutSeconds { get; }
        int  TakeoverTimeoutSeconds { get; }
        public string BaseUriRoutingEngine { get; }

        /// <summary>
        /// The nearest-device counts are nullable, so callers must handle an absent value.
        /// </summary>
        public int? TotalNearestCameras { get; }

        public int? TotalNearestVms { get; }

        public int? TotalNearestTlc { get; }

    }
}
