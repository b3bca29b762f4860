/*
 * Declares settings for a user task: timer options and an enabled flag.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace WorkflowManager.Config
{
    public interface IUserTaskConfiguration
    {
        TimerOptions TimeoutService { get; }
        bool Enabled { get; }
    }
}
