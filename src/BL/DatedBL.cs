/*
 * Finds the latest creation date of a series' objects, of a structure set together with its
 * referenced contour images, or of a set of RT images.
 */
using DM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  /// <summary>
  /// Newest dates of data objects.
  /// </summary>
  public class DatedBL : IDatedBL
  {
    public DateTime? GetNewestDateTime(ISeries _series)
    {
      // LINQ Max skips null dates and returns null when no object has a date.
      return _series.Objects.OfType<IDataCommon>().Max(image => image.CreationDateTime);
    }

    public DateTime? GetNewestDateTime(IStructureSet _structure_set)
    {
      // The set's own structure-set and creation dates join the image dates before the maximum is
      // taken.
      return _structure_set.ReferencedContourImages.Select(pair => pair.Item2?.CreationDateTime)
        .Append(_structure_set.StructureSetDateTime).Append(_structure_set.CreationDateTime).Max();
    }

    public DateTime? GetNewestDateTime(IEnumerable<IRTImage> _rt_images)
    {
      // A null collection gives null.
      return _rt_images?.Max(rt_image => rt_image.CreationDateTime);
    }
  }
}
