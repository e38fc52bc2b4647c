using System;

namespace DM
{
  /// <summary>
  /// An RT Dose: its description and its dose grid, in dose units after grid scaling.
  /// </summary>
  public class Dose : PixelGrid, IDose
  {
    public Plan Plan { get; set; }

    public IFrameOfReference FOR { get; set; }

    public string DoseType { get; set; }

    public string DoseComment { get; set; }

    public SummationType DoseSummationType { get; set; }

    public DoseUnits DoseUnits { get; set; }

    public DateTime? CreationDateTime { get; set; }

    /// <summary>
    /// Offsets of the frames along the normal of the grid (mm).
    /// </summary>
    public double[] FrameOffsets { get; set; }

    /// <summary>
    /// Dose values per frame, row by row.
    /// </summary>
    public float[][] Frames { get; set; }

    public int? ReferencedBeamNumber { get; set; }
  }

  /// <summary>
  /// An RT Image of a plan.
  /// </summary>
  public class RTImage : DataObject, IRTImage
  {
    public Plan Plan { get; set; }

    public string Label { get; set; }

    public string Description { get; set; }

    public string ImageType { get; set; }

    public int? ReferencedBeamNumber { get; set; }

    public DateTime? CreationDateTime { get; set; }
  }
}
