/*
 * A create command that stores its arguments; its Run, started by the base class on a new thread,
 * only sleeps for one second.
 */
using System.Threading;

namespace BackupManager.Commands.Create {
    public class CreateCommand : CommandInterface
    {


        private string[] args;

        public CreateCommand(string[] args) {
            this.args = args;
        }

        protected override void Run() {
            Thread.Sleep(1000);
        }
    }
}
