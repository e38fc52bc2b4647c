/*
 * Sort keys for the patient list and the direction to apply them in.
 */
namespace VM
{
    public enum PatientSortRule
    {
        NewestDate,
        PatientName,
        PatientID
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
