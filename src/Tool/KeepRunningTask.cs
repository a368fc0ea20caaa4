using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tool
{
    /// <summary>
    /// Runs an action every interval ms on a background task from Start until Stop.
    /// </summary>
    public class KeepRunningTask
    {
        public enum TaskState
        {
            running,
            stopped
        }

        public TaskState state = TaskState.stopped;
        private readonly Action action;
        private readonly int interval;

        public KeepRunningTask(Action action, int interval)
        {
            this.action = action;
            this.interval = interval;
        }

        public void Start()
        {
            this.state = TaskState.running;
            Task.Run(delegate ()
            {
                while (this.state == TaskState.running)
                {
                    this.action();
                    Thread.Sleep(this.interval);
                }
            });
        }

        public void Stop()
        {
            this.state = TaskState.stopped;
        }
    }
}
