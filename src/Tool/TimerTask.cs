using System;
using System.ComponentModel;
using System.Timers;

namespace Tool
{
    /// <summary>
    /// Runs an action once, time ms after it is built, on the synchronizing object's thread when
    /// one is given.
    /// </summary>
    public class TimerTask
    {
        private readonly Timer timer;

        public TimerTask(Action action, int time, ISynchronizeInvoke synchronizingObject)
        {
            this.timer = new Timer(time);
            this.timer.AutoReset = false;
            this.timer.SynchronizingObject = synchronizingObject;
            this.timer.Elapsed += delegate (object sender, ElapsedEventArgs e)
            {
                action();
            };
            this.timer.Start();
        }

        public void Cancel()
        {
            this.timer.Stop();
        }

        /// <summary>
        /// Counts again from now with the new delay, also after Cancel.
        /// </summary>
        public void ResetTime(int time)
        {
            this.timer.Stop();
            this.timer.Interval = time;
            this.timer.Start();
        }
    }
}
