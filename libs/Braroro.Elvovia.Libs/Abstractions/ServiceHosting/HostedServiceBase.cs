using System;
using System.Threading;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    /// <summary>
    /// A hosted service started with the host; ExecuteAsync may start a timer whose ticks call
    /// OnTimerElapsed one at a time.
    /// </summary>
    public abstract class HostedServiceBase : BackgroundService
    {
        private readonly object timerLock = new object();
        private Timer timer;

        /// <summary>
        /// The first tick comes after DueTime, the next ones every Period. A failing tick is
        /// logged and does not stop the later ones.
        /// </summary>
        protected void StartTimer(TimerOptions options)
        {
            this.timer = new Timer(this.Tick, null, options.DueTime, options.Period);
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        public override void Dispose()
        {
            this.timer?.Dispose();
            base.Dispose();
        }

        private void Tick(object state)
        {
            lock (this.timerLock)
            {
                try
                {
                    this.OnTimerElapsed(state);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Error in {this.GetType().Name}");
                }
            }
        }
    }
}
