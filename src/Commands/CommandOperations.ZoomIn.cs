/*
 * Zoom commands share a coefficient and a zoom center and ask the viewer to scale by 1 plus or
 * minus that coefficient. The caller sets ZoomCenter before executing.
 */
using System.Windows;
using System.Windows.Input;
using VM.ViewerViewModel;

namespace VM.Commands
{
    public class ZoomCommand: ICommand
    {
        #region Properties
        /// <summary>
        /// With 0.2, zooming in scales by 1.2 and zooming out by 0.8. One step in followed by one
        /// step out gives 0.96, not the original scale.
        /// </summary>
        protected double ZoomCoeff { get; set; } = 0.2;
        #endregion

        #region ICommand implementation
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event System.EventHandler CanExecuteChanged
        {
            add {}
            remove {}
        }

        /// <summary>
        /// This is passed unchanged to ApplyZoom and defaults to the point (0,0).
        /// </summary>
        public System.Windows.Point ZoomCenter
        {
            get; set;
        }

        /// <summary>
        /// The base implementation does nothing; subclasses supply the zoom direction.
        /// </summary>
        public virtual void Execute(object parameter)
        {
        }
        #endregion
    }

    public class ZoomInCommand : ZoomCommand
    {
        public override void Execute(object parameter)
        {
            var viewImage = parameter as ImageView_VM;
            if (viewImage != null)
                viewImage.ApplyZoom((1.0 + ZoomCoeff), this.ZoomCenter);
        }
    }

    public class ZoomOutCommand : ZoomCommand
    {
        public override void Execute(object parameter)
        {
            var viewImage = parameter as ImageView_VM;
            if (viewImage != null)
                viewImage.ApplyZoom(1.0 - ZoomCoeff, this.ZoomCenter);
        }
    }
}
