/*
 * Code-behind of a viewer window for one ImageView_VM. Mouse and wheel input on the viewport
 * becomes pan, zoom, slice scrolling, dose readout and tooltips, and the controls set the frame,
 * window level, dose drawing and ROIs. The DVH plot is rendered as a PNG bitmap into an image, and
 * a small IPlotView lets OxyPlot redraw it and show its tracker and zoom rectangle. Mouse and key
 * input on that image is translated into OxyPlot events for the viewer's plot controller. The
 * rendered size in mPlotWidth and mPlotHeight ties rendering, input scaling and the zoom rectangle
 * together.
 */
using OxyPlot;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using VM.Commands;
using VM.ViewerViewModel;

namespace DicomViewer
{
  public partial class ViewerWindow : Window
  {
    public ViewerWindow(ImageView_VM _viewer)
    {
      InitializeComponent();
      Viewer = _viewer;
      DataContext = _viewer;
      // The pan command gets the start point on mouse down and pans on each move while the
      // viewport holds the mouse capture.
      mPan = new PanCommand(_viewer);
      DoseDrawingBox.ItemsSource = Enum.GetValues(typeof(DoseDrawing));
      // Without dose services nothing is preselected.
      DoseDrawingBox.SelectedItem = _viewer.DoseServices?.DoseDrawing;
      // The view is reset once the window has loaded, and the isolines are released when it
      // closes.
      Loaded += (s, e) => Viewer.Reset();
      Closed += (s, e) => Viewer.ReleaseIsolines();
      // A replaced plot model gets a new plot view attached and is drawn again.
      Viewer.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(ImageView_VM.OxyPlotModel))
        {
          AttachPlot();
        }
      };
      AttachPlot();
    }

    private ImageView_VM Viewer { get; }

    private void ViewPort_SizeChanged(object _sender, SizeChangedEventArgs _e)
    {
      // The viewer learns the viewport size; for an 800 × 600 viewport the zoom centre is (400,
      // 300).
      Viewer.SetViewPort(ViewPort.ActualWidth, ViewPort.ActualHeight);
      // The zoom buttons zoom about the centre of the image view.
      var center = new Point(ViewPort.ActualWidth / 2, ViewPort.ActualHeight / 2);
      ((ZoomInCommand)Resources["ZoomIn"]).ZoomCenter = center;
      ((ZoomOutCommand)Resources["ZoomOut"]).ZoomCenter = center;
    }

    /// <summary>
    /// The wheel scrolls through the slices; with Ctrl it zooms at the mouse.
    /// </summary>
    private void ViewPort_MouseWheel(object _sender, MouseWheelEventArgs _e)
    {
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        // A Ctrl wheel step up zooms by 1.2 at the mouse, and a step down by 0.8.
        Viewer.ApplyZoom(_e.Delta > 0 ? 1.2 : 0.8, _e.GetPosition(ViewPort));
      }
      else if (_e.Delta > 0)
      {
        Viewer.ScrollSliceUp();
      }
      else
      {
        // A zero delta also counts as a step down.
        Viewer.ScrollSliceDown();
      }
    }

    private void ViewPort_MouseDown(object _sender, MouseButtonEventArgs _e)
    {
      mPan.MouseButtonDown(_e.GetPosition(ViewPort));
      // Capture keeps the move events coming while dragging outside the viewport; MouseMove uses
      // the capture to tell a pan from a hover. Any button starts a pan.
      ViewPort.CaptureMouse();
    }

    private void ViewPort_MouseUp(object _sender, MouseButtonEventArgs _e)
    {
      ViewPort.ReleaseMouseCapture();
    }

    /// <summary>
    /// Dragging pans; otherwise the dose under the mouse and the tooltip of the elements there are
    /// shown.
    /// </summary>
    private void ViewPort_MouseMove(object _sender, MouseEventArgs _e)
    {
      Point position = _e.GetPosition(ViewPort);
      if (ViewPort.IsMouseCaptured)
      {
        mPan.MouseButtonMove(position);
        return;
      }
      if (Viewer.CoordinateSystemServices != null && Viewer.DoseServices != null)
      {
        // The image point is turned into patient coordinates to look up the dose. No dose, for
        // example outside the grid, gives empty text, and 1.23456 shows as 1.235.
        var patient_position = Viewer.CoordinateSystemServices.TransformImagePointToPatientCS(position);
        Viewer.DoseServices.GetDoseValue(patient_position, out double? dose, out DM.DoseUnits? units);
        DoseText.Text = dose == null ? "" : $"Dose {dose:0.###} {Viewer.UnitsConverter.DoseUnitsToString(units)}";
        (App.Current.Framework.PlanDBL as BL.PlanDBL)?.UpdateLiveIsoline(Viewer.DoseServices.LiveDoseActive, Viewer.Plan, patient_position, Viewer.CurrentSeries?.FOR);
      }
      // Elements within 3 of the mouse position are highlighted and listed in the tooltip, which
      // is hidden when there are none.
      var elements = Viewer.ElementManager.GetElementsAtPosition(position, 3).ToList();
      Viewer.ElementManager.HighlightElements(elements);
      Viewer.ToolTip.SetInformationToDisplay(elements.Select(element => (ITooltipInfo)new TooltipInfo(element.Info)).ToList());
      Viewer.ToolTip.Position = position;
      Viewer.ToolTip.IsToolTipVisible = elements.Count > 0;
    }

    private void ViewPort_MouseLeave(object _sender, MouseEventArgs _e)
    {
      Viewer.ToolTip.IsToolTipVisible = false;
    }

    private void ROIsVisible_Click(object _sender, RoutedEventArgs _e)
    {
      Viewer.ROIServices.ChangeROIsVisibility(ROIsVisibleBox.IsChecked == true);
    }

    private void Frame_Changed(object _sender, RoutedPropertyChangedEventArgs<double> _e)
    {
      // The slider value is rounded to a frame index with Math.Round's default to-even rounding,
      // so 2.5 gives frame 2 and 3.5 gives frame 4.
      new SetFrameCommand(Viewer).Execute((int)Math.Round(_e.NewValue));
    }

    private void Window_Click(object _sender, RoutedEventArgs _e)
    {
      // Both boxes must parse under the current culture, otherwise the window level stays
      // unchanged.
      if (double.TryParse(CenterBox.Text, out double center) && double.TryParse(WidthBox.Text, out double width))
      {
        Viewer.SetWindowCenterAndWidth(center, width);
      }
    }

    private void DoseDrawing_Changed(object _sender, SelectionChangedEventArgs _e)
    {
      if (DoseDrawingBox.SelectedItem is DoseDrawing dose_drawing)
      {
        Viewer.ChangeDoseDrawing(dose_drawing);
      }
    }

    private void ROI_Click(object _sender, RoutedEventArgs _e)
    {
      new SelectSingleROICommand().Execute(new object[] { ((FrameworkElement)_sender).DataContext, Viewer });
    }

    #region DVH
    /// <summary>
    /// The DVH plot is drawn from the PlotModel with OxyPlot.SkiaSharp into an image that is drawn
    /// again whenever the model is invalidated. The window keeps the view, which the model holds
    /// only weakly.
    /// </summary>
    private void AttachPlot()
    {
      // With no model, the previous plot view is kept and RenderPlot clears the image.
      if (Viewer.OxyPlotModel != null)
      {
        mPlotView = new ImagePlotView(this);
        ((IPlotModel)Viewer.OxyPlotModel).AttachPlotView(mPlotView);
      }
      RenderPlot();
    }

    private void DvhImage_SizeChanged(object _sender, SizeChangedEventArgs _e)
    {
      RenderPlot();
    }

    private void RenderPlot()
    {
      // Invalidation may come from another thread, so rendering is posted to the UI thread.
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(RenderPlot));
        return;
      }
      var model = Viewer.OxyPlotModel;
      // The plot is never rendered smaller than 300 × 220; an image with no layout yet and a width
      // of 0 still renders 300 wide.
      mPlotWidth = (int)Math.Max(300, DvhImage.ActualWidth);
      mPlotHeight = (int)Math.Max(220, DvhImage.ActualHeight);
      if (model == null)
      {
        DvhImage.Source = null;
        return;
      }
      using var stream = new MemoryStream();
      // Rendered as a 96 dpi PNG into memory and decoded back into a bitmap.
      OxyPlot.SkiaSharp.PngExporter.Export(model, stream, mPlotWidth, mPlotHeight, 96);
      stream.Position = 0;
      var bitmap = new BitmapImage();
      bitmap.BeginInit();
      // OnLoad reads the whole stream during EndInit, before the using block disposes it.
      bitmap.CacheOption = BitmapCacheOption.OnLoad;
      bitmap.StreamSource = stream;
      bitmap.EndInit();
      // Freezing makes the bitmap immutable and usable from any thread.
      bitmap.Freeze();
      DvhImage.Source = bitmap;
    }

    /// <summary>
    /// The mouse, wheel and key input of the DVH image goes to the viewer's plot controller, in
    /// the coordinates of the drawn plot.
    /// </summary>
    private void DvhImage_MouseDown(object _sender, MouseButtonEventArgs _e)
    {
      DvhImage.Focus();
      DvhImage.CaptureMouse();
      // Every button other than left and right, including the extra buttons, is reported as
      // middle.
      Viewer.OxyPlotController?.HandleMouseDown(mPlotView, new OxyMouseDownEventArgs
      {
        ChangedButton = _e.ChangedButton == MouseButton.Left ? OxyMouseButton.Left : _e.ChangedButton == MouseButton.Right ? OxyMouseButton.Right : OxyMouseButton.Middle,
        ClickCount = _e.ClickCount,
        Position = PlotPosition(_e),
        ModifierKeys = PlotModifierKeys()
      });
    }

    private void DvhImage_MouseMove(object _sender, MouseEventArgs _e)
    {
      Viewer.OxyPlotController?.HandleMouseMove(mPlotView, new OxyMouseEventArgs { Position = PlotPosition(_e), ModifierKeys = PlotModifierKeys() });
    }

    private void DvhImage_MouseUp(object _sender, MouseButtonEventArgs _e)
    {
      Viewer.OxyPlotController?.HandleMouseUp(mPlotView, new OxyMouseEventArgs { Position = PlotPosition(_e), ModifierKeys = PlotModifierKeys() });
      DvhImage.ReleaseMouseCapture();
    }

    private void DvhImage_MouseWheel(object _sender, MouseWheelEventArgs _e)
    {
      Viewer.OxyPlotController?.HandleMouseWheel(mPlotView, new OxyMouseWheelEventArgs { Delta = _e.Delta, Position = PlotPosition(_e), ModifierKeys = PlotModifierKeys() });
    }

    private void DvhImage_KeyDown(object _sender, KeyEventArgs _e)
    {
      // WPF keys are matched to OxyKey by name; keys with no OxyKey of the same name are ignored.
      if (Enum.TryParse(_e.Key.ToString(), out OxyKey key))
      {
        Viewer.OxyPlotController?.HandleKeyDown(mPlotView, new OxyKeyEventArgs { Key = key, ModifierKeys = PlotModifierKeys() });
      }
    }

    private ScreenPoint PlotPosition(MouseEventArgs _e)
    {
      Point position = _e.GetPosition(DvhImage);
      // Maps displayed coordinates onto the rendered plot. An image shown 150 wide but rendered at
      // the minimum of 300 turns x = 75 into 150. Math.Max(1, …) avoids dividing by zero before
      // layout.
      return new ScreenPoint(position.X * mPlotWidth / Math.Max(1, DvhImage.ActualWidth), position.Y * mPlotHeight / Math.Max(1, DvhImage.ActualHeight));
    }

    private static OxyModifierKeys PlotModifierKeys()
    {
      var keys = OxyModifierKeys.None;
      // Only Ctrl, Shift and Alt are passed on; other modifiers are dropped.
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) keys |= OxyModifierKeys.Control;
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) keys |= OxyModifierKeys.Shift;
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) keys |= OxyModifierKeys.Alt;
      return keys;
    }

    /// <summary>
    /// The plot view that OxyPlot invalidates and its controller commands: the plot is drawn
    /// again, the tracker text is shown under it, the zoom rectangle over it.
    /// </summary>
    private class ImagePlotView : IPlotView
    {
      /// <summary>
      /// Keeps only the window; the model and controller are read through the viewer at each call,
      /// so they are always the current ones.
      /// </summary>
      public ImagePlotView(ViewerWindow _window)
      {
        mWindow = _window;
      }

      public PlotModel ActualModel => mWindow.Viewer.OxyPlotModel;
      Model IView.ActualModel => ActualModel;
      public IPlotController ActualController => mWindow.Viewer.OxyPlotController;
      IController IView.ActualController => ActualController;
      /// <summary>
      /// The client area is the rendered size, not the displayed one, matching the coordinates from
      /// PlotPosition.
      /// </summary>
      public OxyRect ClientArea => new OxyRect(0, 0, mWindow.mPlotWidth, mWindow.mPlotHeight);
      public void HideTracker() { mWindow.DvhTracker.Text = ""; }
      public void HideZoomRectangle() { mWindow.DvhZoomRectangle.Visibility = Visibility.Collapsed; }
      public void InvalidatePlot(bool _update_data = true) { mWindow.RenderPlot(); }
      public void SetClipboardText(string _text) { Clipboard.SetText(_text); }
      public void SetCursorType(OxyPlot.CursorType _cursor_type) { }
      public void ShowTracker(TrackerHitResult _tracker_hit_result) { mWindow.DvhTracker.Text = _tracker_hit_result?.Text ?? ""; }

      public void ShowZoomRectangle(OxyRect _rectangle)
      {
        // Maps rendered coordinates back to displayed ones, the inverse of PlotPosition: rendered
        // at 300 and shown at 600 gives a scale of 2, so a left edge of 50 is placed at 100.
        double scale_x = mWindow.DvhImage.ActualWidth / mWindow.mPlotWidth, scale_y = mWindow.DvhImage.ActualHeight / mWindow.mPlotHeight;
        Canvas.SetLeft(mWindow.DvhZoomRectangle, _rectangle.Left * scale_x);
        Canvas.SetTop(mWindow.DvhZoomRectangle, _rectangle.Top * scale_y);
        mWindow.DvhZoomRectangle.Width = _rectangle.Width * scale_x;
        mWindow.DvhZoomRectangle.Height = _rectangle.Height * scale_y;
        mWindow.DvhZoomRectangle.Visibility = Visibility.Visible;
      }

      private readonly ViewerWindow mWindow;
    }

    /// <summary>
    /// Replaced by AttachPlot whenever a model is present.
    /// </summary>
    private ImagePlotView mPlotView;
    /// <summary>
    /// The starting values equal the render minimums, so ClientArea and PlotPosition have sizes
    /// before the first render.
    /// </summary>
    private int mPlotWidth = 300, mPlotHeight = 220;
    #endregion DVH

    private readonly PanCommand mPan;
  }
}
