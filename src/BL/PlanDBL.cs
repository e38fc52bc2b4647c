using DM;
using Isolines.Algo;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BL
{
  /// <summary>
  /// Plans: their states, referenced series, dose (value at a point, wash, distance to the grid),
  /// isodose lines and the DVHs of an opened plan. Doses are read with their files, so results
  /// are ready at once; DoseInitialized is raised when a dose joins or leaves a plan.
  /// </summary>
  public class PlanDBL : IPlanDBL, IIsolineBL
  {
    public PlanDBL(DataModel _data_model, IIsolineSetupDM _isoline_setup_dm)
    {
      mDataModel = _data_model;
      mIsolineSetupDM = _isoline_setup_dm;
      _data_model.PlanAdded += (s, e) =>
      {
        e.ObjectAdded.DoseAdded += (sender, args) => DoseInitialized?.Invoke(this, new PlanDataUpdatedEventArgs((IPlan)sender));
        e.ObjectAdded.DoseRemoved += (sender, args) => DoseInitialized?.Invoke(this, new PlanDataUpdatedEventArgs((IPlan)sender));
      };
    }

    public event EventHandler<PlanDataUpdatedEventArgs> DataUpdated;
    public event EventHandler<PlanDataUpdatedEventArgs> DoseInitialized;

    #region Plan states
    public ReferencedImagesState EvaluateReferencedImagesStates(IPlan _plan)
    {
      var images = _plan?.StructureSet?.ReferencedContourImages;
      if (images == null || images.Count == 0)
      {
        return ReferencedImagesState.NO_REFERENCED_IMAGES;
      }
      int loaded = images.Count(pair => pair.Item2?.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE);
      return loaded == images.Count ? ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED
        : loaded > 0 ? ReferencedImagesState.SOME_REFERENCED_IMAGES_LOADED : ReferencedImagesState.MISSING_REFERENCED_IMAGES;
    }

    public CanOpenPlanState_BL EvaluateCanOpenPlanState(IPlan _plan)
    {
      if (_plan?.CompletenessStateInterface.CompletenessState != CompletenessStateType.COMPLETE)
      {
        return CanOpenPlanState_BL.PLAN_NOT_AVAILABLE;
      }
      if (_plan.StructureSet == null)
      {
        return CanOpenPlanState_BL.PLAN_MISSING_STRUCTURESET;
      }
      return EvaluateReferencedImagesStates(_plan) == ReferencedImagesState.ALL_REFERENCED_IMAGES_LOADED && GetReferencedSeries(_plan) != null
        ? CanOpenPlanState_BL.PLAN_TO_OPEN : CanOpenPlanState_BL.PLAN_MISSING_IMAGES;
    }

    /// <summary>
    /// The series the plan's structure set was drawn on, else a series that shares the frame of
    /// reference of the plan's structure set or dose.
    /// </summary>
    public ISeries GetReferencedSeries(IPlan _plan)
    {
      var structure_set = _plan?.StructureSet as StructureSet;
      ISeries series = structure_set?.ReferencedContourImages.Select(pair => (pair.Item2 as Image)?.Series).FirstOrDefault(s => s != null);
      if (series != null || _plan == null)
      {
        return series;
      }
      IFrameOfReference frame_of_reference = structure_set?.FOR ?? DoseGrid.FromPlan(_plan)?.FOR;
      return mDataModel.SeriesList.FirstOrDefault(s => s.Patient == _plan.Patient && frame_of_reference != null && s.FOR == frame_of_reference);
    }
    #endregion Plan states

    #region Dose
    public bool HasDoseFromPlanDose(IPlan _plan)
    {
      return DoseGrid.GetPlanDose(_plan) != null;
    }

    public bool HasDoseFromBeamDoses(IPlan _plan)
    {
      return DoseGrid.GetBeamDoses(_plan) != null;
    }

    public void GetDoseFromPlan(IPlan _plan)
    {
      GetGrid(_plan);
    }

    public DoseUnits? GetPlanDoseUnits(IPlan _plan)
    {
      return GetGrid(_plan)?.Units;
    }

    public double? GetPlanDoseValue(Point3D _position, IFrameOfReference _for, IPlan _plan)
    {
      DoseGrid grid = GetGrid(_plan);
      return grid == null || !SameFrame(grid, _for) ? null : grid.GetValue(_position);
    }

    /// <summary>
    /// Distance from the viewed plane to the nearest frame of the dose grid; null when there is
    /// no dose or the planes are not parallel.
    /// </summary>
    public double? GetDistanceToClosestFrame(CoordinateSystem _combined_transformation, IFrameOfReference _for, IPlan _plan)
    {
      DoseGrid grid = GetGrid(_plan);
      if (grid == null || _combined_transformation == null || !SameFrame(grid, _for))
      {
        return null;
      }
      Geometry.GetViewPlane(_combined_transformation, out Point3D point, out Vector3D normal);
      if (Math.Abs(Math.Abs(normal.DotProduct(grid.Normal)) - 1) > 1e-6)
      {
        return null;
      }
      double z = (point - grid.Origin).DotProduct(grid.Normal);
      return grid.Geometry.FrameOffsets.Min(offset => Math.Abs(z - offset));
    }

    public Task<ImageSource> GetPlanDoseImageAsync(CoordinateSystem _combined_transformation, IFrameOfReference _for, double _viewport_width, double _viewport_height, IPlan _plan, bool _try_again)
    {
      int width = (int)Math.Ceiling(_viewport_width), height = (int)Math.Ceiling(_viewport_height);
      int[] pixels = RenderDoseWash(_combined_transformation, _for, width, height, _plan);
      if (pixels == null)
      {
        return Task.FromResult<ImageSource>(null);
      }
      var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
      bitmap.Freeze();
      return Task.FromResult<ImageSource>(bitmap);
    }

    /// <summary>
    /// The dose of the viewed plane as ARGB pixels coloured from the Linear16 palette by the
    /// fraction of the maximum dose; transparent below 10 % and outside the grid. Null without
    /// dose.
    /// </summary>
    public int[] RenderDoseWash(CoordinateSystem _combined_transformation, IFrameOfReference _for, int _width, int _height, IPlan _plan)
    {
      DoseGrid grid = GetGrid(_plan);
      if (grid == null || _combined_transformation == null || !SameFrame(grid, _for) || grid.Max <= 0)
      {
        return null;
      }
      var pixels = new int[_width * _height];
      CoordinateSystem inverse = _combined_transformation.Invert();
      for (int y = 0; y < _height; y++)
      {
        for (int x = 0; x < _width; x++)
        {
          double? value = grid.GetValue(inverse.Transform(new Point3D(x + 0.5, y + 0.5, 0)));
          if (value >= 0.1 * grid.Max)
          {
            pixels[y * _width + x] = ColorPalettes.GetColor(ColorPalette.Linear16, value.Value / grid.Max).ToArgb();
          }
        }
      }
      return pixels;
    }
    #endregion Dose

    #region Isolines
    public Task<System.Drawing.Color?> GetColorAsync(IPlan _plan, double _value, ColorPalette _palette)
    {
      DoseGrid grid = GetGrid(_plan);
      double? level = grid == null ? null : ToDoseUnits(grid, _value);
      System.Drawing.Color? color = level == null || grid.Max <= 0 ? (System.Drawing.Color?)null : ColorPalettes.GetColor(_palette, level.Value / grid.Max);
      return Task.FromResult(color);
    }

    public PointCollection[] TransformIsobars(CoordinateSystem _coordinate_system, Isobar[] _isobars_in_patient_cs)
    {
      if (_coordinate_system == null || _isobars_in_patient_cs == null)
      {
        return null;
      }
      return _isobars_in_patient_cs.Select(isobar => StructuresetDBL.ToPointCollection(_coordinate_system, isobar.Points, false)).ToArray();
    }

    public Task<Isobar[]> GetIsobarsInPatientCSAsync(IPlan _plan, CoordinateSystem _coordinate_system, IFrameOfReference _for, List<double> _values, bool _try_again)
    {
      return Task.FromResult(GetIsobars(_plan, _coordinate_system, _for, _values));
    }

    /// <summary>
    /// Isodose lines of the viewed plane at the levels (in the units of the isodose setup:
    /// relative levels are percent of the maximum dose), in patient coordinates. The dose is
    /// sampled in the plane at half the grid spacing over the grid's extent.
    /// </summary>
    public Isobar[] GetIsobars(IPlan _plan, CoordinateSystem _coordinate_system, IFrameOfReference _for, List<double> _values)
    {
      DoseGrid grid = GetGrid(_plan);
      if (grid == null || _coordinate_system == null || !SameFrame(grid, _for))
      {
        return new Isobar[0];
      }
      var screen_corners = grid.Corners().Select(corner => _coordinate_system.Transform(corner)).ToList();
      double x_min = screen_corners.Min(p => p.X), x_max = screen_corners.Max(p => p.X);
      double y_min = screen_corners.Min(p => p.Y), y_max = screen_corners.Max(p => p.Y);
      double pixels_per_mm = (_coordinate_system.Transform(grid.Origin + grid.Row) - _coordinate_system.Transform(grid.Origin)).Length;
      double step = Math.Min(grid.Geometry.PixelSpacing[0], grid.Geometry.PixelSpacing[1]) / 2 * pixels_per_mm;
      int columns = Math.Min(400, (int)Math.Ceiling((x_max - x_min) / step) + 1);
      int rows = Math.Min(400, (int)Math.Ceiling((y_max - y_min) / step) + 1);
      double x_step = columns > 1 ? (x_max - x_min) / (columns - 1) : 0, y_step = rows > 1 ? (y_max - y_min) / (rows - 1) : 0;
      CoordinateSystem inverse = _coordinate_system.Invert();
      Point3D ToPatient(double _x, double _y) => inverse.Transform(new Point3D(x_min + _x * x_step, y_min + _y * y_step, 0));
      var samples = new double[rows, columns];
      for (int y = 0; y < rows; y++)
        for (int x = 0; x < columns; x++)
          samples[y, x] = grid.GetValue(ToPatient(x, y)) ?? double.NegativeInfinity;
      var isobars = new List<Isobar>();
      foreach (double value in _values)
      {
        double? level = ToDoseUnits(grid, value);
        if (level == null)
        {
          continue;
        }
        foreach (var line in MarchingSquares.GetLines(samples, level.Value))
        {
          isobars.Add(new Isobar(value, line.Select(p => ToPatient(p.Item1, p.Item2)).ToList()));
        }
      }
      return isobars.ToArray();
    }

    /// <summary>
    /// While the live dose is on, the live isoline runs through the dose at the position, in the
    /// units of the isodose levels; otherwise, and outside the dose, it has no value.
    /// </summary>
    public void UpdateLiveIsoline(bool _active, IPlan _plan, Point3D? _position, IFrameOfReference _for)
    {
      if (mIsolineSetupDM?.LiveIsoline is IsolineDM live)
      {
        DoseGrid grid = GetGrid(_plan);
        double? dose = _active && _position != null ? GetPlanDoseValue(_position.Value, _for, _plan) : null;
        live.Units = LevelUnits();
        if (dose == null || grid == null || live.Units == grid.Units)
        {
          live.Value = dose;
        }
        else
        {
          live.Value = live.Units == DoseUnits.RELATIVE ? dose / grid.Max * 100 : null;
        }
      }
    }

    private DoseUnits LevelUnits()
    {
      var units = mIsolineSetupDM?.IsolinesList.Select(isoline => isoline.Units).Distinct().ToList();
      return units?.Count == 1 ? units[0] : DoseUnits.RELATIVE;
    }

    /// <summary>
    /// A level in the dose units of the grid: relative levels are percent of the maximum dose.
    /// </summary>
    private double? ToDoseUnits(DoseGrid _grid, double _value)
    {
      DoseUnits level_units = LevelUnits();
      if (level_units == _grid.Units)
      {
        return _value;
      }
      return level_units == DoseUnits.RELATIVE ? _value / 100 * _grid.Max : (double?)null;
    }
    #endregion Isolines

    #region DVH
    /// <summary>
    /// True when the plan has dose and ROIs. Opening a plan asks this; the plan's DVHs are then
    /// (re)added on the caller's thread, after its current work, so that the DVH graph built for
    /// the plan is subscribed to each before it is calculated on a worker.
    /// </summary>
    public bool IsDvhAvailable(IPlan _plan)
    {
      bool available = GetGrid(_plan) != null && _plan.StructureSet?.ROIs?.Count > 0;
      if (available)
      {
        SendOrPostCallback hand_over = _ =>
        {
          var dvhs = ReplaceDVHs((DM.Plan)_plan);
          DoseGrid grid = GetGrid(_plan);
          Task.Run(() => dvhs.ForEach(dvh => Calculate(dvh, grid)));
        };
        var context = SynchronizationContext.Current;
        if (context != null)
        {
          context.Post(hand_over, null);
        }
        else
        {
          hand_over(null);
        }
      }
      return available;
    }

    /// <summary>
    /// Replaces the plan's DVHs by new ones and calculates them.
    /// </summary>
    public void CalculateDVHs(DM.Plan _plan)
    {
      DoseGrid grid = GetGrid(_plan);
      ReplaceDVHs(_plan).ForEach(dvh => Calculate(dvh, grid));
    }

    private static List<DVH> ReplaceDVHs(DM.Plan _plan)
    {
      foreach (var old in _plan.DVHs)
      {
        _plan.RemoveDVH(old);
      }
      var dvhs = _plan.StructureSet.ROIs.Select(roi => new DVH(roi)).ToList();
      dvhs.ForEach(_plan.AddDVH);
      return dvhs;
    }

    /// <summary>
    /// Samples the ROI slice by slice on a grid of half the dose spacing (points inside the
    /// contours by the even-odd rule), and builds the cumulative histogram in 1000 bins up to
    /// the maximum dose, over the part of the ROI inside the dose grid.
    /// </summary>
    public void Calculate(DVH _dvh, DoseGrid _grid)
    {
      var roi = (ROI)_dvh.Roi;
      var slices = StructuresetDBL.GetSlices(roi, out Vector3D normal, out double? thickness);
      if (thickness == null || _grid == null || _grid.Max <= 0)
      {
        _dvh.SetResult(DVH_CALCULATION_STATE.FAILED, null, 0, 0, false);
        return;
      }
      double step = Math.Max(0.5, Math.Min(_grid.Geometry.PixelSpacing[0], _grid.Geometry.PixelSpacing[1]) / 2);
      Vector3D u = (Math.Abs(normal.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0)).CrossProduct(normal).Normalize().ToVector3D();
      Vector3D v = normal.CrossProduct(u);
      int bins = 1000;
      double bin_width = _grid.Max / bins;
      var volume_in_bin = new double[bins + 1];
      double total = 0;
      bool not_covered = false;
      double cell = step * step * thickness.Value / 1000;
      foreach (var slice in slices)
      {
        var polygons = slice.Select(contour => contour.Points.Select(p => Tuple.Create(p.ToVector3D().DotProduct(u), p.ToVector3D().DotProduct(v))).ToList()).ToList();
        double depth = slice[0].Points[0].ToVector3D().DotProduct(normal);
        double u_min = polygons.SelectMany(p => p).Min(p => p.Item1), u_max = polygons.SelectMany(p => p).Max(p => p.Item1);
        double v_min = polygons.SelectMany(p => p).Min(p => p.Item2), v_max = polygons.SelectMany(p => p).Max(p => p.Item2);
        for (double a = u_min + step / 2; a < u_max; a += step)
        {
          for (double b = v_min + step / 2; b < v_max; b += step)
          {
            if (polygons.Count(polygon => Inside(polygon, a, b)) % 2 == 0)
            {
              continue;
            }
            double? dose = _grid.GetValue(Point3D.Origin + a * u + b * v + depth * normal);
            if (dose == null)
            {
              not_covered = true;
              continue;
            }
            total += cell;
            volume_in_bin[Math.Max(0, Math.Min(bins, (int)(dose.Value / bin_width)))] += cell;
          }
        }
      }
      if (total <= 0)
      {
        _dvh.SetResult(DVH_CALCULATION_STATE.FAILED, null, 0, 0, not_covered);
        return;
      }
      var cumulative = new double[bins + 1];
      double running = 0;
      for (int i = bins; i >= 0; i--)
      {
        running += volume_in_bin[i];
        cumulative[i] = running / total;
      }
      _dvh.SetResult(DVH_CALCULATION_STATE.SUCCESS, cumulative, bin_width, total, not_covered);
    }

    private static bool Inside(List<Tuple<double, double>> _polygon, double _x, double _y)
    {
      bool inside = false;
      for (int i = 0, j = _polygon.Count - 1; i < _polygon.Count; j = i++)
      {
        if ((_polygon[i].Item2 > _y) != (_polygon[j].Item2 > _y)
          && _x < (_polygon[j].Item1 - _polygon[i].Item1) * (_y - _polygon[i].Item2) / (_polygon[j].Item2 - _polygon[i].Item2) + _polygon[i].Item1)
        {
          inside = !inside;
        }
      }
      return inside;
    }
    #endregion DVH

    private static bool SameFrame(DoseGrid _grid, IFrameOfReference _for)
    {
      return _for == null || _grid.FOR == null || _for == _grid.FOR;
    }

    private DoseGrid GetGrid(IPlan _plan)
    {
      if (_plan == null)
      {
        return null;
      }
      lock (mGrids)
      {
        var doses = _plan.Doses.ToList();
        if (!mGrids.TryGetValue(_plan, out var cached) || !cached.Item1.SequenceEqual(doses))
        {
          cached = Tuple.Create(doses, DoseGrid.FromPlan(_plan));
          mGrids[_plan] = cached;
        }
        return cached.Item2;
      }
    }

    private readonly IIsolineSetupDM mIsolineSetupDM;
    private readonly DataModel mDataModel;
    private readonly Dictionary<IPlan, Tuple<List<IDose>, DoseGrid>> mGrids = new Dictionary<IPlan, Tuple<List<IDose>, DoseGrid>>();
  }
}
