using VM;

namespace NewBL
{
  /// <summary>
  /// Plan rules shared by both view-model stacks.
  /// </summary>
  public partial class NewBL_Plan
  {
    /// <summary>
    /// For the plan-type mapping alone.
    /// </summary>
    public NewBL_Plan() : base(null, null)
    {
    }

    /// <summary>
    /// Maps the DM plan type, external subtype and brachy treatment type (as ints) to the view's
    /// plan type.
    /// </summary>
    public PlanType_VM GetPlanType(int _plan_type, int _external_subtype, int _brachy_treatment_type)
    {
      switch ((DM.PlanType)_plan_type)
      {
        case DM.PlanType.UNDEFINED:
          return PlanType_VM.UNDEFINED;
        case DM.PlanType.EXTERNAL:
          switch ((DM.ExternalSubtype)_external_subtype)
          {
            case DM.ExternalSubtype.ELECTRON: return PlanType_VM.EXTERNAL_ELECTRON;
            case DM.ExternalSubtype.NEUTRON: return PlanType_VM.EXTERNAL_NEUTRON;
            case DM.ExternalSubtype.PROTON: return PlanType_VM.EXTERNAL_PROTON;
            case DM.ExternalSubtype.PHOTON: return PlanType_VM.EXTERNAL_PHOTON;
            case DM.ExternalSubtype.PHOTON_ELECTRON: return PlanType_VM.EXTERNAL_PHOTON_ELECTRON;
            default: return PlanType_VM.EXTERNAL;
          }
        case DM.PlanType.BRACHY:
          switch ((DM.BrachyTreatmentType)_brachy_treatment_type)
          {
            case DM.BrachyTreatmentType.HDR: return PlanType_VM.BRACHY_HDR;
            case DM.BrachyTreatmentType.LDR: return PlanType_VM.BRACHY_LDR;
            case DM.BrachyTreatmentType.MANUAL: return PlanType_VM.BRACHY_MANUAL;
            case DM.BrachyTreatmentType.MDR: return PlanType_VM.BRACHY_MDR;
            case DM.BrachyTreatmentType.PDR: return PlanType_VM.BRACHY_PDR;
            default: return PlanType_VM.BRACHY;
          }
        default:
          return PlanType_VM.UNKNOWN;
      }
    }
  }
}
