/*
 * Defines a base for commands whose abstract Run body executes on its own background thread,
 * together with an argument type that carries caption, status and progress-bar values for progress
 * notifications.
 */
using System;
using System.Threading;

namespace BackupManager.Commands {
    public abstract class CommandInterface
    {
        //  the thread that the command should execute on
        private Thread thread;

        protected abstract void Run();

        public event EventHandler<ProgressEvent> OnProgressStep;
        public event EventHandler OnCommandCompleted;
        public event EventHandler OnCommandError;

        /// <summary>
        /// Creates and starts the thread only on the first call while the field is null, so later
        /// calls do nothing and each instance runs Run at most once.
        /// </summary>
        public void StartTask() {
            if (thread == null) {
                thread = new Thread(Run);
                thread.Start();
            }
        }

        private void SendProgress(ProgressEvent evt) {

        }
    }


    public class ProgressEvent : EventArgs
    {
        public string captionText;
        public string statusText;
        public double progressMax;
        public double progressMin;
        public double progressStepSize;
        public double progressCurrent;
    }
}
