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
      mPan = new PanCommand(_viewer);
      DoseDrawingBox.ItemsSource = Enum.GetValues(typeof(DoseDrawing));
      DoseDrawingBox.SelectedItem = _viewer.DoseServices?.DoseDrawing;
      Loaded += (s, e) => Viewer.Reset();
      Closed += (s, e) => Viewer.ReleaseIsolines();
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
      Viewer.SetViewPort(ViewPort.ActualWidth, ViewPort.ActualHeight);
    }

    /// <summary>
    /// The wheel scrolls through the slices; with Ctrl it zooms at the mouse.
    /// </summary>
    private void ViewPort_MouseWheel(object _sender, MouseWheelEventArgs _e)
    {
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        Viewer.ApplyZoom(_e.Delta > 0 ? 1.2 : 0.8, _e.GetPosition(ViewPort));
      }
      else if (_e.Delta > 0)
      {
        Viewer.ScrollSliceUp();
      }
      else
      {
        Viewer.ScrollSliceDown();
      }
    }

    private void ViewPort_MouseDown(object _sender, MouseButtonEventArgs _e)
    {
      mPan.MouseButtonDown(_e.GetPosition(ViewPort));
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
        Viewer.DoseServices.GetDoseValue(Viewer.CoordinateSystemServices.TransformImagePointToPatientCS(position), out double? dose, out DM.DoseUnits? units);
        DoseText.Text = dose == null ? "" : $"Dose {dose:0.###} {Viewer.UnitsConverter.DoseUnitsToString(units)}";
      }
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

    private void Frame_Changed(object _sender, RoutedPropertyChangedEventArgs<double> _e)
    {
      new SetFrameCommand(Viewer).Execute((int)Math.Round(_e.NewValue));
    }

    private void Window_Click(object _sender, RoutedEventArgs _e)
    {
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
    /// again whenever the model is invalidated.
    /// </summary>
    private void AttachPlot()
    {
      if (Viewer.OxyPlotModel != null)
      {
        ((IPlotModel)Viewer.OxyPlotModel).AttachPlotView(new ImagePlotView(Viewer.OxyPlotModel, RenderPlot));
      }
      RenderPlot();
    }

    private void DvhImage_SizeChanged(object _sender, SizeChangedEventArgs _e)
    {
      RenderPlot();
    }

    private void RenderPlot()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(RenderPlot));
        return;
      }
      var model = Viewer.OxyPlotModel;
      int width = (int)Math.Max(300, DvhImage.ActualWidth), height = (int)Math.Max(220, DvhImage.ActualHeight);
      if (model == null)
      {
        DvhImage.Source = null;
        return;
      }
      using var stream = new MemoryStream();
      OxyPlot.SkiaSharp.PngExporter.Export(model, stream, width, height, 96);
      stream.Position = 0;
      var bitmap = new BitmapImage();
      bitmap.BeginInit();
      bitmap.CacheOption = BitmapCacheOption.OnLoad;
      bitmap.StreamSource = stream;
      bitmap.EndInit();
      bitmap.Freeze();
      DvhImage.Source = bitmap;
    }

    /// <summary>
    /// The plot view that OxyPlot invalidates: it has the plot drawn again.
    /// </summary>
    private class ImagePlotView : IPlotView
    {
      public ImagePlotView(PlotModel _model, Action _render)
      {
        mModel = _model;
        mRender = _render;
      }

      public PlotModel ActualModel => mModel;
      Model IView.ActualModel => mModel;
      public IPlotController ActualController => null;
      IController IView.ActualController => null;
      public OxyRect ClientArea => new OxyRect(0, 0, 300, 220);
      public void HideTracker() { }
      public void HideZoomRectangle() { }
      public void InvalidatePlot(bool _update_data = true) { mRender(); }
      public void SetClipboardText(string _text) { }
      public void SetCursorType(OxyPlot.CursorType _cursor_type) { }
      public void ShowTracker(TrackerHitResult _tracker_hit_result) { }
      public void ShowZoomRectangle(OxyRect _rectangle) { }

      private readonly PlotModel mModel;
      private readonly Action mRender;
    }
    #endregion DVH

    private readonly PanCommand mPan;
  }
}
