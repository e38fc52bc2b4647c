/*
 * Each test builds a Loaded fixture, writes TestPatient files into its temporary folder and loads
 * them into the fixture's DataModel. It then reaches the series, plan, image, structure set and
 * statistics services through the fixture's Framework. View and AxialAt build viewport transforms
 * for axial slices at chosen heights. This lets expected pixels, dose values, isolines, volumes
 * and DVH points be worked out by hand from the written files. The DVH graph, the chart wrapper
 * and the dose services are built on top of the same loaded plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BaseMath;
using BL;
using DM;
using MathNet.Spatial.Euclidean;
using VM.ViewerViewModel;
using Xunit;

namespace VM.Tests
{
  /// <summary>
  /// The BL members that the viewer's view models call (they name WPF types and cannot run here).
  /// </summary>
  public class ViewerBLTests
  {
    /// <summary>
    /// Shortcuts to the model's only plan and to the framework's series and plan services as
    /// concrete types. Plan throws unless the model has exactly one plan, and a cast throws if the
    /// framework holds another type.
    /// </summary>
    private class Loaded : GalleryFixture
    {
      public DM.Plan Plan => DataModel.Plans.Single();
      public SeriesDBL SeriesDBL => (SeriesDBL)Framework.SeriesDBL;
      public PlanDBL PlanDBL => (PlanDBL)Framework.PlanDBL;
    }

    /// <summary>
    /// The writer gets a TestPatient rooted in the fixture's "data" folder, and that folder is
    /// loaded once the writer returns. The caller disposes the fixture.
    /// </summary>
    private static async Task<Loaded> Load(Action<TestPatient> _write)
    {
      var loaded = new Loaded();
      _write(new TestPatient(loaded.Temp.Sub("data")));
      await loaded.DataModel.AddToDomainDM(new[] { loaded.Temp.Sub("data") });
      return loaded;
    }

    /// <summary>
    /// The view of a slice position on an 8 x 8 viewport, composed as the viewer does with zoom 1.
    /// </summary>
    private static CoordinateSystem View(CoordinateSystem _position, double _zoom = 1)
    {
      // Composes an 8-fold scaling, the zoom scaling and the inverse of the slice position. Two
      // views of one slice therefore differ only by zoom.
      return 8.0.Scaling().Transform(_zoom.Scaling()).Transform(_position.Invert());
    }

    private static CoordinateSystem AxialAt(double _z)
    {
      // Only _z varies, so the planes built here differ only along the unit z normal. That is what
      // frame lookups compare.
      return new CoordinateSystem(new Point3D(0, 0, _z), new Vector3D(4, 0, 0), new Vector3D(0, 4, 0), new Vector3D(0, 0, 1));
    }

    [Fact]
    public async Task FramesAreNavigatedAlongTheSliceNormal()
    {
      using var loaded = await Load(files => files.WriteAll());
      var series = loaded.DataModel.SeriesList.Single();
      var series_dbl = loaded.Framework.SeriesDBL;

      // The series has three frames, indices 0 to 2. Index 3 has no position.
      Assert.Equal((0, 2), (series_dbl.GetMinIndex(series), series_dbl.GetMaxIndex(series)));
      Assert.Same(series, loaded.Framework.PlanDBL.GetReferencedSeries(loaded.Plan));
      // A frame's position maps back to its index, and the initial position is the middle frame,
      // index 1.
      CoordinateSystem second = series_dbl.GetFramePosition(series, 1);
      Assert.Equal(1, series_dbl.GetFrameIndex(series, second));
      Assert.Equal(1, series_dbl.GetFrameIndex(series, series_dbl.GetInitialPosition(series)));
      // Frame 2 is at slice location 4 and frame 1 matches the image at z = 2, so frames lie 2
      // apart. A plane at z = 1 falls between frames and gives -1.
      Assert.Equal(4, series_dbl.GetSliceLocation(series, 2));
      Assert.Equal(-1, series_dbl.GetFrameIndex(series, AxialAt(1)));
      Assert.Null(series_dbl.GetFramePosition(series, 3));

      var image = series.Images.First(i => i.Position[2] == 2);
      Assert.Equal(0, new ImagePlanesComparer().Compare(loaded.Framework.ImageDBL.GetCoordinateSystemFromImage(image), second));
      Assert.NotEqual(0, new ImagePlanesComparer().Compare(loaded.Framework.ImageDBL.GetCoordinateSystemFromImage(image), series_dbl.GetFramePosition(series, 2)));
      // A change of zoom alone does not count as a rotation or move, while moving to another frame
      // does.
      Assert.False(View(second).IsRotatedOrMovedCS(View(second, 2)));
      Assert.True(View(second).IsRotatedOrMovedCS(View(series_dbl.GetFramePosition(series, 2))));
    }

    [Fact]
    public async Task TheSliceIsRenderedWithWindowCentreAndWidthOrReportsWhyNot()
    {
      // The second CT series uses another transfer syntax, which the renderer treats as
      // unsupported image data.
      using var loaded = await Load(files => { files.WriteCT(); files.WriteCT("1.2.840.10008.1.2.4.50", 1); });
      var series = loaded.DataModel.SeriesList.Single(s => s.SeriesNumber == 3);
      var view = View(loaded.SeriesDBL.GetFramePosition(series, 1));

      // Pixel (row 1, column 1) of slice 1 holds 51 - 1000 HU; it covers screen pixels 2..3.
      Assert.Equal(ErrorCode.OK, loaded.SeriesDBL.RenderSlice(view, 8, 8, 100, -949, series, out byte[] pixels));
      // Width 100 at centre -949 spans -999 to -899 HU. -949 HU sits mid-window and maps to 127,
      // the last pixel is at or above the top (255), and pixel 0 is at or below the bottom (0).
      Assert.Equal(127, pixels[2 * 8 + 2]);
      Assert.Equal(255, pixels[7 * 8 + 7]);
      Assert.Equal(0, pixels[0]);

      // A view between frames yields NO_IMAGE_AT_POSITION rather than an image.
      Assert.Equal(ErrorCode.NO_IMAGE_AT_POSITION, loaded.SeriesDBL.RenderSlice(View(AxialAt(1)), 8, 8, 100, 0, series, out pixels));
      var compressed = loaded.DataModel.SeriesList.Single(s => s.SeriesNumber == 4);
      // The undecodable series also reports missing images as its open state.
      Assert.Equal(ErrorCode.UNSUPPROTED_IMAGE_DATA, loaded.SeriesDBL.RenderSlice(view, 8, 8, 100, 0, compressed, out pixels));
      Assert.Equal(BL.CanOpenSeriesState_BL.SERIES_MISSING_IMAGES, loaded.SeriesDBL.EvaluateCanOpenSeriesState(compressed));
    }

    [Fact]
    public void PatientNamesAreSplitAndComposed()
    {
      var patient_dbl = new PatientDBL();
      // A null name yields parts that are each empty or null.
      patient_dbl.GetPatientNameParts(null, out PersonName empty);
      Assert.Equal("", empty.FamilyName + empty.GivenName + empty.MiddleName + empty.NamePrefix + empty.NameSuffix);

      patient_dbl.GetPatientNameParts("Doe^John^Paul^Dr^Jr", out PersonName full);
      // The parts follow the DICOM order family^given^middle^prefix^suffix. The natural form keeps
      // that order but cuts the middle name to an initial with a full stop.
      Assert.Equal("Doe John P. Dr Jr", patient_dbl.ComposeFullNaturalPatientName(full));
      patient_dbl.GetPatientNameParts("Doe^John^^", out PersonName trailing);
      // Empty trailing components are dropped when the DICOM form is rebuilt.
      Assert.Equal("Doe^John", patient_dbl.ComposeFullDICOMPatientName(trailing));
    }

    [Fact]
    public async Task TheDoseIsInterpolatedInTheGridAndNullOutside()
    {
      using var loaded = await Load(files => files.WriteAll());
      var plan_dbl = loaded.Framework.PlanDBL;
      var frame_of_reference = loaded.DataModel.SeriesList.Single().FOR;

      // Inside the grid the dose is interpolated, so a half-way point such as (2.5, 0.5, 3) gets a
      // blended value.
      Assert.Equal(13, plan_dbl.GetPlanDoseValue(new Point3D(3, 1, 2), frame_of_reference, loaded.Plan).Value, 6);
      Assert.Equal(17.5, plan_dbl.GetPlanDoseValue(new Point3D(2.5, 0.5, 3), frame_of_reference, loaded.Plan).Value, 6);
      // Points beyond the grid in x or z, or given in another frame of reference, return null
      // rather than zero.
      Assert.Null(plan_dbl.GetPlanDoseValue(new Point3D(4.5, 0, 0), frame_of_reference, loaded.Plan));
      Assert.Null(plan_dbl.GetPlanDoseValue(new Point3D(1, 1, 5), frame_of_reference, loaded.Plan));
      Assert.Null(plan_dbl.GetPlanDoseValue(new Point3D(1, 1, 1), new FrameOfReference("other"), loaded.Plan));
      Assert.Equal(DoseUnits.GY, plan_dbl.GetPlanDoseUnits(loaded.Plan));
      Assert.True(plan_dbl.HasDoseFromPlanDose(loaded.Plan));
      Assert.False(plan_dbl.HasDoseFromBeamDoses(loaded.Plan));

      // A view at z = 1 is 1 away from the nearest dose frame, while one at z = 2 lies on a frame.
      Assert.Equal(1, plan_dbl.GetDistanceToClosestFrame(View(AxialAt(1)), frame_of_reference, loaded.Plan));
      Assert.Equal(0, plan_dbl.GetDistanceToClosestFrame(View(AxialAt(2)), frame_of_reference, loaded.Plan));

      // At z = 0 the dose is x Gy of a 24 Gy maximum: below 10 % the wash stays transparent.
      int[] wash = loaded.PlanDBL.RenderDoseWash(View(AxialAt(0)), frame_of_reference, 8, 8, loaded.Plan);
      // Pixel 7 takes the palette colour at 3.75/24 of the maximum. Pixel 0 is 0, the fully
      // transparent ARGB value, because its dose is below the cut.
      Assert.Equal(ColorPalettes.GetColor(ColorPalette.Linear16, 3.75 / 24).ToArgb(), wash[7]);
      Assert.Equal(0, wash[0]);
    }

    [Fact]
    public async Task IsodoseLinesCloseAroundTheHighDoseAndTakeThePaletteColours()
    {
      // A single 1000-unit voxel at x = y = 2 in zero dose, so a 50 % isoline has to ring that one
      // point.
      using var loaded = await Load(files => { files.WritePlan(); files.WriteDose((x, y, z) => x == 2 && y == 2 ? 1000 : 0); });
      IIsolineBL isoline_bl = loaded.PlanDBL;
      var view = View(AxialAt(2), 2);

      var isobars = isoline_bl.GetIsobarsInPatientCSAsync(loaded.Plan, view, null, new List<double> { 50 }, false).Result;

      var isobar = Assert.Single(isobars);
      Assert.Equal(isobar.Points.First(), isobar.Points.Last());
      // Each point is about 0.5 from (2, 2) in x + y distance, where interpolation from the peak
      // to its zero neighbours, 1 apart, crosses half the peak. The first and last points
      // coincide, closing the line.
      Assert.All(isobar.Points, p => Assert.InRange(Math.Abs(p.X - 2) + Math.Abs(p.Y - 2), 0.45, 0.55));
      Assert.All(isobar.Points, p => Assert.Equal(2, p.Z, 6));
      // In Linear16, 100 % is pure red and 5 % is pure blue.
      Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), isoline_bl.GetColorAsync(loaded.Plan, 100, ColorPalette.Linear16).Result);
      Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255), isoline_bl.GetColorAsync(loaded.Plan, 5, ColorPalette.Linear16).Result);
    }

    [Fact]
    public async Task TheLiveIsolineRunsThroughTheDoseUnderTheMouseWhileLiveDoseIsOn()
    {
      using var loaded = await Load(files => files.WriteAll());
      var frame_of_reference = loaded.DataModel.SeriesList.Single().FOR;
      var live = loaded.Framework.IsolineSetupDM.LiveIsoline;
      int changes = 0;
      // Only changes of Value are counted, so the test can check the level is set once per update.
      live.PropertyChanged += (s, e) => changes += e.PropertyName == nameof(IIsolineDM.Value) ? 1 : 0;
      var point = new Point3D(3, 1, 2);

      loaded.PlanDBL.UpdateLiveIsoline(true, loaded.Plan, point, frame_of_reference);

      // The isodose levels are relative: 13 Gy of the 24 Gy maximum.
      Assert.Equal((13.0 / 24 * 100, 1), (live.Value.Value, changes));
      var isobars = loaded.PlanDBL.GetIsobars(loaded.Plan, View(AxialAt(2)), frame_of_reference, new List<double> { live.Value.Value });
      // The isobars at that level pass within 0.5 of the mouse point, so the live line runs
      // through the dose sampled there.
      Assert.Contains(isobars.SelectMany(isobar => isobar.Points), p => (p - point).Length < 0.5);

      loaded.PlanDBL.UpdateLiveIsoline(false, loaded.Plan, point, frame_of_reference);
      // Turning live dose off clears the value to null.
      Assert.Null(live.Value);
    }

    [Fact]
    public async Task ROIsHaveContoursInTheirPlanesATypeGroupAndAVolume()
    {
      using var loaded = await Load(files => files.WriteAll());
      var rois = loaded.Plan.StructureSet.ROIs.ToList();
      var structureset_dbl = loaded.Framework.StructuresetDBL;

      // The first ROI has one contour in the z = 2 plane and none at z = 1.
      Assert.Single(structureset_dbl.GetContours(rois[0], View(AxialAt(2))));
      Assert.Empty(structureset_dbl.GetContours(rois[0], View(AxialAt(1))));
      Assert.Equal((ROITypeGroup.TARGET, ROITypeGroup.AVOIDANCE), (structureset_dbl.GetROIType(rois[0]), structureset_dbl.GetROIType(rois[1])));
      // 4 × 2 × 3 mm³ divided by 1000 gives 0.024 cc, the same volume the absolute DVH starts
      // from.
      Assert.Equal(4 * 2 * 3 / 1000.0, structureset_dbl.GetVolume(rois[0]).Value, 9);
      Assert.True(structureset_dbl.IsVolumeCalculated(rois[0]) && structureset_dbl.IsVolumeValid(rois[0]));
      // The second ROI's volume is reported invalid even though the first one's is valid.
      Assert.False(structureset_dbl.IsVolumeValid(rois[1]));
    }

    [Fact]
    public async Task TheDVHOfAUniformDoseStepsAtThatDose()
    {
      // Every voxel holds 1000, which the DVH reports as 10 Gy.
      using var loaded = await Load(files => { files.WritePlan(); files.WriteStructureSet(); files.WriteDose((x, y, z) => 1000); });
      var statistics = loaded.Framework.DoseStatiscticsBL;
      var ptv = loaded.Plan.StructureSet.ROIs.First();

      loaded.PlanDBL.CalculateDVHs(loaded.Plan);

      var dvh = loaded.Plan.DVHs.First(d => d.Roi == ptv);
      Assert.Equal(DVH_CALCULATION_STATE.SUCCESS, dvh.CalculationState);
      var points = statistics.GenerateRelativeHistorgamPoints(dvh).ToList();
      // Each point keeps 100 % of the volume up to the single step at 10 Gy, which is also the
      // significant maximum.
      Assert.All(points, p => Assert.Equal(100, p.Y, 6));
      Assert.Equal(10, points.Last().X, 6);
      Assert.Equal(10, statistics.CalculateSignificantMaxDose(points).Value, 6);
      // Absolute values use the ROI's 0.024 cc, so 50 % converts to 0.012 cc and back to 50 %.
      Assert.Equal(0.024, statistics.GenerateAbsoluteHistorgamPoints(dvh).First().Y, 6);
      Assert.Equal(0.012, statistics.GetAbsoluteVolume(50, ptv).Value, 9);
      Assert.Equal(50, statistics.GetRelativeValue(0.012, ptv).Value, 6);
      Assert.True(statistics.AnyDvhAvailable(loaded.Plan) && statistics.AllDvhAreCalculated(loaded.Plan));
      // Null, not an empty list, means every ROI lies inside the dose grid.
      Assert.Null(statistics.GetRoisNotCoveredByDose(loaded.Plan));
    }

    [Fact]
    public async Task TheDVHAcrossAGradientFallsAndROIsOutsideTheGridAreReported()
    {
      // The grid starts at x = 1.5, so part of the ROI lies outside it.
      using var loaded = await Load(files => { files.WritePlan(); files.WriteStructureSet(); files.WriteDose((x, y, z) => x * 100 + 100, _origin_x: 1.5); });
      var statistics = loaded.Framework.DoseStatiscticsBL;
      var ptv = loaded.Plan.StructureSet.ROIs.First();

      loaded.PlanDBL.CalculateDVHs(loaded.Plan);

      var points = statistics.GenerateRelativeHistorgamPoints(loaded.Plan.DVHs.First(d => d.Roi == ptv)).ToList();
      // The first point still covers the whole ROI.
      Assert.Equal(100, points.First().Y, 6);
      // Inside the grid (x from 1.5 to 3) the dose is x - 0.5 Gy: a third gets 2 Gy or more.
      Assert.InRange(points.First(p => p.X >= 2).Y, 28, 38);
      // The ROI that reaches outside the grid is listed as not covered by dose.
      Assert.Equal(new[] { ptv }, statistics.GetRoisNotCoveredByDose(loaded.Plan));
    }

    /// <summary>
    /// Shows every DVH and highlights none, so the graph builds a curve for each.
    /// </summary>
    private class AllVisible : VM.ViewerViewModel.IDVHVisibilityProvider
    {
      public bool IsVisible(IDVH _dvh_dm) => true;
      public bool IsHighlighted(IDVH _dvh_dm) => false;
    }

    [Fact]
    public async Task TheDVHGraphOfAnOpenedPlanGetsItsCurvesWhileTheUiThreadIsBusy()
    {
      using var loaded = await Load(files => files.WriteAll());
      using var ui = new UiThread();
      // As ImageView_VM opens a plan: the DVH services ask for the DVHs, then the graph is built.
      var graph = ui.Run(() =>
      {
        Assert.True(loaded.Framework.PlanDBL.IsDvhAvailable(loaded.Plan));
        return new VM.ViewerViewModel.DVHGraph_VM(loaded.Plan, loaded.Framework.PlanDBL, null, new AllVisible(), loaded.Framework.DoseStatiscticsBL);
      });
      // The first slice is rendered while the calculation ends.
      ui.Post(_ => System.Threading.Thread.Sleep(1000), null);

      // AllDvhsAvailable is read through the UI thread, where the graph updates. Once it is true,
      // there is one series per successful DVH, and NotEmpty rules out both counts being zero.
      Wait.Until(() => ui.Run(() => graph.AllDvhsAvailable));
      Assert.Equal(loaded.Plan.DVHs.Count(dvh => dvh.CalculationState == DVH_CALCULATION_STATE.SUCCESS), ui.Run(() => graph.DVHSeries.Count));
      Assert.NotEmpty(graph.DVHSeries);
    }

    [Fact]
    public async Task AHistogramRemovedAndAddedAgainGetsItsCurve()
    {
      using var loaded = await Load(files => files.WriteAll());
      var graph = new DVHGraph_VM(loaded.Plan, loaded.Framework.PlanDBL, null, new AllVisible(), loaded.Framework.DoseStatiscticsBL);
      var dvh = new DVH(loaded.Plan.StructureSet.ROIs.First());

      // The DVH is added, removed and added again before its result arrives, so the graph must
      // still be watching it when SetResult gives exactly one curve.
      loaded.Plan.AddDVH(dvh);
      loaded.Plan.RemoveDVH(dvh);
      loaded.Plan.AddDVH(dvh);
      dvh.SetResult(DVH_CALCULATION_STATE.SUCCESS, new[] { 1.0, 0.5 }, 1, 1, false);

      Assert.Same(dvh, Assert.Single(graph.DVHSeries).DVH);
    }

    [Fact]
    public async Task TheDVHChartKeepsTheAxisOfItsModeAndShowsTheTrackerTextWithoutStatistics()
    {
      using var loaded = await Load(files => files.WriteAll());
      var graph = new DVHGraph_VM(loaded.Plan, loaded.Framework.PlanDBL, null, new AllVisible(), loaded.Framework.DoseStatiscticsBL);
      loaded.PlanDBL.CalculateDVHs(loaded.Plan);
      // Absolute mode labels the left axis in ccm.
      graph.DvhMode = DvhMode.DVH_ABSOLUTE;

      var chart = new OxyPlotModelWrapper(graph, null, true);
      Assert.Equal(new[] { "ccm" }, chart.Axes.Where(axis => axis.Position == OxyPlot.Axes.AxisPosition.Left).Select(axis => axis.Unit));
      // The mouse leaves the curves.
      chart.RaiseTrackerChanged(null);
      // The left axis keeps ccm after the tracker clears.
      Assert.Equal(new[] { "ccm" }, chart.Axes.Where(axis => axis.Position == OxyPlot.Axes.AxisPosition.Left).Select(axis => axis.Unit));

      // Exporting to SVG lays out the chart, so points can be transformed to screen positions for
      // GetNearestPoint.
      OxyPlot.SvgExporter.ExportToString(chart, 400, 300, false, null, false);
      var curve = chart.Series.OfType<OxyPlotSeriesWrapper>().First();
      // The tracker text at the first point contains the dose label.
      Assert.Contains("Dose [Gy]", curve.GetNearestPoint(curve.Transform(curve.Points[0]), true).Text);
    }

    [Fact]
    public async Task TheDoseServicesShowNoDoseWithoutAPlanOrItsBL()
    {
      using var loaded = await Load(files => files.WriteAll());
      var frame = ((DM.Dose)loaded.Plan.Doses.First()).FOR;
      var services = new DoseServices(loaded.Plan, frame, loaded.Framework.PlanDBL) { DoseDrawing = DoseDrawing.ISOLINES };
      // With a plan, a frame, the BL and isolines drawn, both the dose and the frame distance are
      // shown.
      Assert.True(services.IsDoseToDisplay && services.ShowDoseToFrameDistance);

      services.UpdateServices(null, null, loaded.Framework.PlanDBL);
      // Without a plan, both turn off.
      Assert.False(services.IsDoseToDisplay || services.ShowDoseToFrameDistance);

      services.UpdateServices(loaded.Plan, frame, null);
      // Without a BL, GetDoseValue gives no dose.
      services.GetDoseValue(new Point3D(1, 1, 0), out double? dose, out DoseUnits? units);
      Assert.Null(dose);
    }
  }
}
