/*
 * Builds a sampled dose grid for a plan, preferring a whole-plan dose and otherwise summing
 * per-beam doses that share one geometry. It answers the dose at patient points by bilinear
 * interpolation within a frame and linear interpolation between adjacent frames. The grid axes
 * come from the dose's position and orientation, and Corners gives its bounding points.
 * ColorPalettes maps a dose fraction to one of 16 colours from blue to red.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BL
{
  /// <summary>
  /// The dose grid of a plan: the plan dose, or the sum of its beam doses when they share one
  /// grid. Values are in the dose units after grid scaling.
  /// </summary>
  public class DoseGrid
  {
    private DoseGrid(Dose _geometry, float[][] _frames)
    {
      Geometry = _geometry;
      Frames = _frames;
      // The origin and the three axes are derived once from the dose's position and orientation.
      Origin = BL.Geometry.ToPoint(_geometry.Position);
      Row = BL.Geometry.RowDirection(_geometry.Orientation);
      Column = BL.Geometry.ColumnDirection(_geometry.Orientation);
      Normal = BL.Geometry.Normal(_geometry.Orientation);
      // Maximum over every voxel of every frame; a grid with no voxels gives 0.
      Max = _frames.SelectMany(frame => frame).DefaultIfEmpty(0).Max();
    }

    public Dose Geometry { get; }
    public float[][] Frames { get; }
    public Point3D Origin { get; }
    public Vector3D Row { get; }
    public Vector3D Column { get; }
    public Vector3D Normal { get; }
    public double Max { get; }
    public DoseUnits Units => Geometry.DoseUnits;
    public IFrameOfReference FOR => Geometry.FOR;

    private static bool IsPlanDose(Dose _dose)
    {
      // A dose is usable only with frames, 3 position values, 6 orientation values and 2 spacing
      // values.
      return _dose.Frames != null && _dose.Position?.Length == 3 && _dose.Orientation?.Length == 6 && _dose.PixelSpacing?.Length == 2;
    }

    public static Dose GetPlanDose(IPlan _plan)
    {
      // The first usable dose that is not summed per beam.
      return _plan?.Doses.OfType<Dose>().FirstOrDefault(dose => IsPlanDose(dose) && dose.DoseSummationType != SummationType.BEAM);
    }

    /// <summary>
    /// The beam doses of the plan when there is one for every beam and they share a grid.
    /// </summary>
    public static List<Dose> GetBeamDoses(IPlan _plan)
    {
      var beam_doses = _plan?.Doses.OfType<Dose>().Where(dose => IsPlanDose(dose) && dose.DoseSummationType == SummationType.BEAM).ToList() ?? new List<Dose>();
      // A null plan leaves the list empty and returns here. Fewer beam doses than beams also gives
      // null: 3 beams with 2 beam doses returns null.
      if (beam_doses.Count == 0 || beam_doses.Count < (_plan.Beams?.Count() ?? 0))
      {
        return null;
      }
      Dose first = beam_doses[0];
      // Every dose is compared with the first in size, frame count, position, orientation, spacing
      // and frame offsets.
      bool same_grid = beam_doses.All(dose => dose.Rows == first.Rows && dose.Columns == first.Columns && dose.Frames.Length == first.Frames.Length
        && dose.Position.SequenceEqual(first.Position) && dose.Orientation.SequenceEqual(first.Orientation)
        && dose.PixelSpacing.SequenceEqual(first.PixelSpacing) && dose.FrameOffsets.SequenceEqual(first.FrameOffsets));
      return same_grid ? beam_doses : null;
    }

    public static DoseGrid FromPlan(IPlan _plan)
    {
      Dose plan_dose = GetPlanDose(_plan);
      if (plan_dose != null)
      {
        // A plan dose takes precedence over any beam sum.
        return new DoseGrid(plan_dose, plan_dose.Frames);
      }
      var beam_doses = GetBeamDoses(_plan);
      if (beam_doses == null)
      {
        return null;
      }
      // The beam doses are summed voxel by voxel, and the geometry is taken from the first beam
      // dose.
      var sum = beam_doses[0].Frames.Select(frame => new float[frame.Length]).ToArray();
      foreach (var dose in beam_doses)
        for (int f = 0; f < sum.Length; f++)
          for (int i = 0; i < sum[f].Length; i++)
            sum[f][i] += dose.Frames[f][i];
      return new DoseGrid(beam_doses[0], sum);
    }

    /// <summary>
    /// Dose at a point, interpolated trilinearly; null outside the grid.
    /// </summary>
    public double? GetValue(Point3D _point)
    {
      Vector3D offset = _point - Origin;
      // Spacing index 1 applies along rows and index 0 along columns: with spacing [2.5, 2], a 10
      // mm offset along the row gives x = 5.
      double x = offset.DotProduct(Row) / Geometry.PixelSpacing[1];
      double y = offset.DotProduct(Column) / Geometry.PixelSpacing[0];
      // z stays in millimetres, the same units as the frame offsets it is compared with.
      double z = offset.DotProduct(Normal);
      const double eps = 1e-6;
      // A tolerance of 1e-6 keeps points on the grid's edge inside it.
      if (x < -eps || y < -eps || x > Geometry.Columns - 1 + eps || y > Geometry.Rows - 1 + eps)
      {
        return null;
      }
      double[] offsets = Geometry.FrameOffsets;
      int frame = -1;
      double t = 0;
      // A single-frame grid has a value only at exactly its offset.
      if (offsets.Length == 1)
      {
        frame = Math.Abs(z - offsets[0]) <= eps ? 0 : -1;
      }
      // Finds the first pair of neighbouring offsets around z, in either order. With offsets [0,
      // 3, 6] and z = 4, frame = 1 and t = (4 − 3) / 3 ≈ 0.33.
      for (int k = 0; k + 1 < offsets.Length && frame < 0; k++)
      {
        if (z >= Math.Min(offsets[k], offsets[k + 1]) - eps && z <= Math.Max(offsets[k], offsets[k + 1]) + eps)
        {
          frame = k;
          t = Math.Max(0, Math.Min(1, (z - offsets[k]) / (offsets[k + 1] - offsets[k])));
        }
      }
      if (frame < 0)
      {
        return null;
      }
      double value = Bilinear(Frames[frame], x, y);
      // At t = 0 the lower frame is used alone; otherwise the frames are blended, so 10 and 16 at
      // t = 1/3 give 12.
      return t > 0 ? value * (1 - t) + Bilinear(Frames[frame + 1], x, y) * t : value;
    }

    private double Bilinear(float[] _frame, double _x, double _y)
    {
      int columns = Geometry.Columns;
      // Indices are clamped to the grid, so at the last column or row x1 equals x0. Frames are
      // stored row by row, with index y · columns + x.
      int x0 = Math.Max(0, Math.Min(columns - 1, (int)Math.Floor(_x)));
      int y0 = Math.Max(0, Math.Min(Geometry.Rows - 1, (int)Math.Floor(_y)));
      int x1 = Math.Min(columns - 1, x0 + 1);
      int y1 = Math.Min(Geometry.Rows - 1, y0 + 1);
      double fx = Math.Max(0, Math.Min(1, _x - x0));
      double fy = Math.Max(0, Math.Min(1, _y - y0));
      double top = _frame[y0 * columns + x0] * (1 - fx) + _frame[y0 * columns + x1] * fx;
      double bottom = _frame[y1 * columns + x0] * (1 - fx) + _frame[y1 * columns + x1] * fx;
      return top * (1 - fy) + bottom * fy;
    }

    /// <summary>
    /// The eight corners of the grid.
    /// </summary>
    public IEnumerable<Point3D> Corners()
    {
      // The extent is (n − 1) · spacing, measured from the first pixel centre to the last, with
      // the first and last frame offsets as the z limits.
      double width = (Geometry.Columns - 1) * Geometry.PixelSpacing[1];
      double height = (Geometry.Rows - 1) * Geometry.PixelSpacing[0];
      foreach (double z in new[] { Geometry.FrameOffsets.First(), Geometry.FrameOffsets.Last() })
        foreach (double x in new[] { 0, width })
          foreach (double y in new[] { 0, height })
            yield return Origin + x * Row + y * Column + z * Normal;
    }
  }

  /// <summary>
  /// Dose colour palettes.
  /// </summary>
  public static class ColorPalettes
  {
    /// <summary>
    /// The colour of a dose fraction (0 = none, 1 = maximum): 16 steps of hue from blue to red.
    /// </summary>
    public static Color GetColor(ColorPalette _palette, double _fraction)
    {
      // The fraction is scaled to 16 steps and clamped to 0–15, so 0.5 gives step 8 and fractions
      // of 15/16 or more give step 15.
      int step = (int)Math.Max(0, Math.Min(15, Math.Floor(_fraction * 16)));
      // Step 8 gives 240 · 7 / 15 = 112° and 112 / 60 ≈ 1.87, so sector 1 and f ≈ 0.87, which
      // yields (34, 255, 0). Step 15 gives hue 0, which is red.
      double hue = 240.0 * (15 - step) / 15 / 60;
      int sector = (int)Math.Floor(hue);
      double f = hue - sector;
      int up = (int)Math.Round(255 * f), down = (int)Math.Round(255 * (1 - f));
      switch (sector)
      {
        case 0: return Color.FromArgb(255, up, 0);
        case 1: return Color.FromArgb(down, 255, 0);
        case 2: return Color.FromArgb(0, 255, up);
        case 3: return Color.FromArgb(0, down, 255);
        // Only step 0 reaches sector 4, which is pure blue.
        default: return Color.FromArgb(0, 0, 255);
      }
    }
  }
}
