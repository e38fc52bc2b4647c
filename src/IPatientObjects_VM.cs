/*
 * Gives access to the Patient_VM an object belongs to.
 */
namespace VM
{
    public interface IPatientObjects_VM
    {
        Patient_VM Patient { get; set; }
    }
}
