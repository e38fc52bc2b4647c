using OxyPlot;

namespace VM.ViewerViewModel
{
    /// <summary>
    /// Mouse, key and touch bindings for the charts. Where the same input is bound more than once,
    /// the later binding wins.
    /// </summary>
    public class OxyPlotController : ControllerBase, IPlotController
    {
        public OxyPlotController() : base() 
        {
            // Bind ctrl + right mouse button down event to ZoomRectangle
            this.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.Control, PlotCommands.ZoomRectangle);

            // Bind ctrl + double left click to ResetAt
            this.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control, 2, PlotCommands.ResetAt);

            // Bind ctrl + C to CopyCode
            this.BindKeyDown(OxyKey.C, OxyModifierKeys.Control, PlotCommands.CopyCode);

            // Bind shake gesture to reset the view
            this.BindCore(new OxyShakeGesture(), PlotCommands.Reset);

            // Bind ctrl + left mouse button down event to PanAt
            this.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control, PlotCommands.PanAt);

            // Bind TouchStarted with one finger event to PanZoomByTouch
            this.BindTouchDown(PlotCommands.PanZoomByTouch);

            // Bind left mouse button down event to Track
            this.BindMouseDown(OxyMouseButton.Left, PlotCommands.Track);

            // Bind TouchStarted event to SnapTrackTouch
            this.BindTouchDown(PlotCommands.SnapTrackTouch);

            // Bind mouse wheel to ZoomWheelFine on the PlotModel
            this.BindMouseWheel(PlotCommands.ZoomWheelFine);

            // Bind ctrl + mouse wheel to ZoomWheelFine on the PlotModel
            this.BindMouseWheel(OxyModifierKeys.Control, PlotCommands.ZoomWheelFine);
        }
    }
}
