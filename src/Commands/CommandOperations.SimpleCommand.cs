/*
 * Two ICommand wrappers around a delegate, one synchronous and one returning a Task. Whether the
 * command is enabled is held in a flag that starts false, so a new command is disabled until
 * CanExecuteCommand is set to true. CanExecuteChanged is raised only when the flag actually
 * changes, so repeated assignments of the same value do not make bound controls query again.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace VM.Commands
{
    public class SimpleCommand : ICommand
    {
        public SimpleCommand(Action _cmd)
        {
            SimpleCmd = _cmd;
        }

        private Action SimpleCmd { get; set; }

        private bool mCanExecute;
        public bool CanExecuteCommand
        {
            get { return mCanExecute; }
            set
            {
                // The equality check suppresses redundant notifications.
                if (mCanExecute != value)
                {
                    mCanExecute = value;
                    NotifyCanExecuteChanged();
                }
            }
        }

        public bool CanExecute(object _o)
        {
            return CanExecuteCommand;
        }

        /// <summary>
        /// Execute runs the action regardless of CanExecuteCommand; only the CanExecute query
        /// reports the flag.
        /// </summary>
        public void Execute(object parameter)
        {
            if (SimpleCmd == null)
                return;

            SimpleCmd();
        }

        public event EventHandler CanExecuteChanged;

        private void NotifyCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, new EventArgs());
        }
    }

    public class SimpleAsyncCommand : ICommand
    {
        public SimpleAsyncCommand(Func<Task> _cmd)
        {
            SimpleCmd = _cmd;
        }

        private Func<Task> SimpleCmd { get; set; }

        private bool mCanExecute;
        public bool CanExecuteCommand
        {
            get { return mCanExecute; }
            set
            {
                if (mCanExecute != value)
                {
                    mCanExecute = value;
                    NotifyCanExecuteChanged();
                }
            }
        }

        public bool CanExecute(object _o)
        {
            return CanExecuteCommand;
        }

        public void Execute(object parameter)
        {
            if (SimpleCmd == null)
                return;

            // The returned Task is not awaited. Execute returns once the delegate first yields,
            // and any exception remains on that Task.
            SimpleCmd();
        }

        public event EventHandler CanExecuteChanged;

        private void NotifyCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, new EventArgs());
        }
    }
}
