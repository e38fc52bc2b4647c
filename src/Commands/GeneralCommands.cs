/*
 * Implements the image viewer's commands: mouse-driven panning, resetting zoom/pan and window
 * center/width, and toggling the selection of ROIs. Every command here reports CanExecute as true
 * and never raises CanExecuteChanged. The reset and select commands take the ImageView_VM as their
 * command parameter. PanCommand instead holds it as its DataContext and works through
 * MouseButtonDown and MouseButtonMove, so a button-down must come before the moves to set the
 * anchor point.
 */
using System;
using System.Windows;
using System.Windows.Input;
using VM.ViewerViewModel;
using BL;

namespace VM.Commands
{
  public class PanCommand : ICommand
  {
    public PanCommand() { }

    /// <summary>
    /// MouseButtonMove acts only when this object is an ImageView_VM, so the parameterless
    /// constructor gives a command whose moves do nothing.
    /// </summary>
    public PanCommand(object _datacontext)
    {
      DataContext = _datacontext;
    }

    /// <summary>
    /// The empty accessors discard subscriptions, since CanExecute is constant and there is no
    /// change to report.
    /// </summary>
    public event EventHandler CanExecuteChanged { add { } remove { } }

    public Point StartPosition { get; set; }

    public bool CanExecute(object parameter)
    {
      return true;
    }

    public void Execute(object parameter)
    {
    }

    public void MouseButtonDown(Point _mouse_position)
    {
      StartPosition = _mouse_position;
    }

    public void MouseButtonMove(Point _mouse_position)
    {
      var imageViewVM = DataContext as ImageView_VM;

      if (imageViewVM == null)
        return;

      // The vector is the old position minus the new one, so it points against the mouse motion:
      // an anchor at (100,50) and a mouse at (90,60) give (10,-10).
      Vector diffVector = StartPosition - _mouse_position;
      // Moving the anchor to the current point makes each move apply only the step since the
      // previous event, not the total since button-down.
      StartPosition = _mouse_position;

      imageViewVM.ApplyPan(diffVector);
    }

    private object DataContext { get; set; }
  }

   public class ResetCommands : ICommand
    {
        #region ICommand Members

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The base implementation does nothing; subclasses override it to cast the parameter and
        /// call the matching reset.
        /// </summary>
        public virtual void Execute(object parameter)
        {
        }

        #endregion
    }

   public class ResetZoomPanCommand : ResetCommands
   {
     public override void Execute(object parameter)
     {
       var imageViewVM = parameter as ImageView_VM;
       if (imageViewVM != null)
       {
         imageViewVM.ResetZoomPan();
       }
     }
   }

   public class ResetWindowCenterWidthCommand : ResetCommands
   {
     public override void Execute(object parameter)
     {
       var imageViewVM = parameter as ImageView_VM;
       if (imageViewVM != null)
       {
         imageViewVM.ResetWindowCenterWidth();
       }
     }
   }

  public class SelectROIsCommand : ICommand
  {
    #region ICommand Members

    public event EventHandler CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object parameter)
    {
      return true;
    }

    public virtual void Execute(object parameter)
    {
    }

    #endregion

    // group type null = all
    protected void SelectAllROIs(IROIs_VM _rois_vm, IROIs_VM_BL _rois_vm_bl, ROITypeGroup? _roi_group_type)
    {
      // Both arguments are null when SelectAllROIsCommand receives a parameter that is not an
      // ImageView_VM, so this return covers that case.
      if (_rois_vm == null || _rois_vm_bl == null)
        return;

      bool? all_selected = null;

      if (_roi_group_type.HasValue)
      {
        switch (_roi_group_type)
        {
          case ROITypeGroup.TARGET:
            all_selected = _rois_vm_bl.AreAllTargetROIsSelected(_rois_vm);
            break;
          case ROITypeGroup.AVOIDANCE:
            all_selected = _rois_vm_bl.AreAllAvoidanceROIsSelected(_rois_vm);
            break;
          default:
            // Any group value other than TARGET or AVOIDANCE leaves the selection untouched.
            return;
        }
      }
      else
      {
        all_selected = _rois_vm_bl.AreAllROIsSelected(_rois_vm);
      }

      // If every ROI in scope is already selected, they are all deselected; otherwise, including a
      // null answer, all are selected. For example, 3 target ROIs with 2 selected give false, so
      // all 3 become selected.
      var new_selected = true;

      if (all_selected.HasValue && all_selected.Value)
        new_selected = false;

      foreach (var roi in _rois_vm.ROIList)
      {
        // A null group applies to every ROI; a group value applies only to ROIs whose ROITypeGroup
        // matches it.
        if (_roi_group_type == null || _roi_group_type.Value == roi.ROITypeGroup)
          roi.Selected = new_selected;
      }

      // The flags are refreshed after the loop so that they reflect the new selection.
      _rois_vm_bl.UpdateSelectionGroupFlags(_rois_vm);
    }
  }

  public class SelectAllROIsCommand : SelectROIsCommand
  {
    public override void Execute(object _parameter)
    {
      var imageViewVM = _parameter as ImageView_VM;
      // A null group means the toggle covers every ROI.
      SelectAllROIs(imageViewVM?.ROIs, imageViewVM?.ROIs_VM_BL, null);
    }
  }
}
