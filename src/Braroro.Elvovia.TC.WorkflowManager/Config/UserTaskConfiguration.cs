/*
 * Binds the UserTask config section: an on/off switch and the timer options for that job.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace WorkflowManager.Config
{
    [ConfigSection( "UserTask" )]
    public class UserTaskConfiguration : IUserTaskConfiguration
    {
        public TimerOptions TimeoutService { get; set; }
        public bool Enabled { get; set; }
    }
}
