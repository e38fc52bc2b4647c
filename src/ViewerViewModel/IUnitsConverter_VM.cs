/*
 * Volume unit options and conversion of optional dose units to text.
 */
using DM;

namespace VM.ViewerViewModel
{
    public enum VolumeUnits
    {
        CCM
    }

    public interface IUnitsConverter_VM
    {
        string DoseUnitsToString(DoseUnits? _units);
    }
}
