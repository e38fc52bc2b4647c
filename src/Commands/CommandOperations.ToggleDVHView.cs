/*
 * A command that toggles the DVH panel of the ImageView_VM passed as its parameter.
 */
using System;
using System.Windows.Input;
using VM.ViewerViewModel;
using System.Windows;

namespace VM.Commands
{
    public class ToggleDVHViewCommand:ICommand
    {
        public ToggleDVHViewCommand()
        {
        }

        #region ICommand implementation
        public bool CanExecute(object parameter)
        {
            return true;
        }
        public event EventHandler CanExecuteChanged {
            add {}
            remove {}
        }

        public void Execute(object parameter)
        {
            ImageView_VM viewImage = parameter as ImageView_VM;
            if (viewImage == null)
                return;

            // Only Collapsed turns into Visible; any other value, including Hidden, becomes
            // Collapsed.
            if (viewImage.DVHServices.DVHViewVisibility == Visibility.Collapsed)            
                viewImage.DVHServices.DVHViewVisibility = Visibility.Visible;
            else            
                viewImage.DVHServices.DVHViewVisibility = Visibility.Collapsed;                            
        }
        #endregion
    }
}
