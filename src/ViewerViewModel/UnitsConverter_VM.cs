/*
 * Maps an optional dose unit to the short unit text shown in the viewer.
 */
using System;

namespace VM.ViewerViewModel
{
  /// <summary>
  /// Converts Dicom values in a human readable way
  /// </summary>
  public class UnitsConverter_VM : IUnitsConverter_VM
  {
    public UnitsConverter_VM()
    {
    }

    /// <summary>
    /// GY gives "Gy" and RELATIVE gives "%"; null, none and any other value give an empty string.
    /// </summary>
    public String DoseUnitsToString(DM.DoseUnits? _units)
    {
      if (_units.HasValue)
      {
        switch (_units)
        {
          case DM.DoseUnits.none:
            break;
          case DM.DoseUnits.GY:
            return "Gy";
          case DM.DoseUnits.RELATIVE:
            return "%";
          default:
            break;
        }
      }

      return String.Empty;
    }
  }
}
