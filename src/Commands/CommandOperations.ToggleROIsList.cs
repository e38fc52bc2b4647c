/*
 * A command that toggles the ROI list panel of the ImageView_VM passed as its parameter between
 * shown and collapsed.
 */
using System;
using System.Windows.Input;
using VM.ViewerViewModel;
using System.Windows;

namespace VM.Commands
{
    public class ToggleROIsListCommand : ICommand
    {        
        public event EventHandler CanExecuteChanged
        {
            add {}
            remove {}
        }

        #region ICommand implementation
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            ImageView_VM viewImage = parameter as ImageView_VM;
            if (viewImage == null)
            	return;

           	// Any value other than Collapsed, including Hidden, is treated as shown, so it becomes
           	// Collapsed.
           	if(viewImage.ROIServices.ROIListVisibility == Visibility.Collapsed)           		
           		viewImage.ROIServices.ROIListVisibility = Visibility.Visible;
           	else
           		viewImage.ROIServices.ROIListVisibility = Visibility.Collapsed;           		
        }
        #endregion
    }
}
