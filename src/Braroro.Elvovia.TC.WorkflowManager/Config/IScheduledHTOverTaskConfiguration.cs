/*
 * Declares settings for a scheduled task: timer options and an enabled flag.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace WorkflowManager.Config
{
    public interface IScheduledHTOverTaskConfiguration
    {
        TimerOptions TimeoutService { get; }
        bool Enabled { get; }
    }
}
