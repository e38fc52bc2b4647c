/*
 * Enumerations for whether a plan or an image series can be opened and, if not, what is missing;
 * only the patient-level variant adds a state for several plans being available.
 */
namespace VM
{
    public enum CanOpenPatientPlanState_VM
    {
        PLAN_NOT_AVAILABLE,
        PLAN_TO_OPEN,
        PLAN_MISSING_STRUCTURESET,
        PLAN_MISSING_IMAGES,
        MORE_PLANS_AVAILABLE
    }

    public enum CanOpenPlanState_VM
    {
        PLAN_NOT_AVAILABLE,
        PLAN_TO_OPEN,
        PLAN_MISSING_STRUCTURESET,
        PLAN_MISSING_IMAGES
    }

    public enum CanOpenSeriesState_VM
    {
        SERIES_TO_OPEN,
        SERIES_MISSING_IMAGES,
        SERIES_NO_IMAGES
    }
}
