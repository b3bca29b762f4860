/*
 * Binds the ScheduledHTOverTask config section: an on/off switch and the timer options for that
 * job.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace WorkflowManager.Config
{
    [ConfigSection( "ScheduledHTOverTask" )]
    public class ScheduledHTOverTaskConfiguration : IScheduledHTOverTaskConfiguration
    {
        public TimerOptions TimeoutService { get; set; }
        public bool Enabled { get; set; }
    }
}
