/*
 * Flips the DVH graph of the ImageView_VM passed as the parameter between relative and absolute
 * mode; any mode other than relative becomes relative. Parameters that are not an ImageView_VM are
 * ignored.
 */
using System;
using System.Windows;
using System.Windows.Input;
using VM.ViewerViewModel;

namespace VM.Commands
{
  public class ToggleDVHModeCommand : ICommand
  {
    public ToggleDVHModeCommand()
    {
    }

    public event EventHandler CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object parameter)
    {
      return true;
    }

    public void Execute(object parameter)
    {
      var imageViewVM = parameter as ImageView_VM;

      if (imageViewVM == null)
        return;

      if (imageViewVM.DVHGraph_VM.DvhMode == DvhMode.DVH_RELATIVE)
        imageViewVM.DVHGraph_VM.DvhMode = DvhMode.DVH_ABSOLUTE;
      else
        imageViewVM.DVHGraph_VM.DvhMode = DvhMode.DVH_RELATIVE;
    }
  }
}
