/*
 * A command bound to one viewer when it is created; it moves that viewer to the frame number
 * passed as the parameter.
 */
using System;
using System.Windows.Input;
using VM.ViewerViewModel;

namespace VM.Commands
{
    public class SetFrameCommand: ICommand
    {
        #region Constructors
        public SetFrameCommand(object _datacontext)
        {
            DataContext = _datacontext;
        }
        #endregion

        #region Interface ICommand implementation
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove{}
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            var viewer = DataContext as ImageView_VM;
            if (parameter == null || viewer == null)
                return;

            // Convert.ToInt32 accepts numeric strings and boxed numbers: "3" becomes 3, and a
            // double such as 3.7 is rounded to 4.
            int frame = Convert.ToInt32(parameter);
            viewer.SetFrame(frame);
        }
        #endregion

        #region Properties
        /// <summary>
        /// This holds the constructor argument. It is cast to ImageView_VM at each Execute, so
        /// another type makes the command do nothing.
        /// </summary>
        private object DataContext { get; set; }
        #endregion
    }
}
