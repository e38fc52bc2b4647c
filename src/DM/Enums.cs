/*
 * Enumerations shared by the data model. Each one defaults to its first member, so a new
 * SummationType field holds PLAN and a new DoseUnits field holds none.
 */
namespace DM
{
  /// <summary>
  /// DataObject starts every object at COMPLETE, not at the default STUB.
  /// </summary>
  public enum CompletenessStateType
  {
    STUB,
    METADATA,
    COMPLETE,
    OK
  }

  public enum PlanType
  {
    UNDEFINED,
    UNKNOWN,
    EXTERNAL,
    BRACHY
  }

  /// <summary>
  /// Radiation type of an external plan's beams.
  /// </summary>
  public enum ExternalSubtype
  {
    UNDEFINED,
    UNKNOWN,
    ELECTRON,
    NEUTRON,
    PROTON,
    PHOTON,
    PHOTON_ELECTRON
  }

  public enum BrachyTreatmentType
  {
    UNDEFINED,
    UNKNOWN,
    HDR,
    LDR,
    MANUAL,
    MDR,
    PDR
  }

  public enum SummationType
  {
    PLAN,
    MULTI_PLAN,
    FRACTION,
    BEAM,
    BRACHY,
    FRACTION_SESSION,
    BEAM_SESSION,
    BRACHY_SESSION,
    CONTROL_POINT,
    RECORD
  }

  public enum DoseUnits
  {
    none,
    GY,
    RELATIVE
  }

  public enum DVH_CALCULATION_STATE
  {
    NOT_CALCULATED,
    SUCCESS,
    FAILED
  }

  public enum ColorPalette
  {
    Linear16
  }

  public enum LockedState
  {
    IS_LOCKED,
    IS_UNLOCKED,
    IS_BEEING_LOCKED
  }

  public enum LicenseManagerResponse
  {
    NOTHING,
    INVALID_LICENSE,
    LICENSE_IS_VALID,
    LICENSE_EXPIRED,
    PERMANENT_LICENSE,
    LICENSE_REVOKED,
    LICENSE_ALREADY_ACTIVATED,
    LICENSE_CONNECTION_PROBLEM,
    UNEXPECTED_ACTIVATION_ERROR,
    LICENSE_NOT_CORRESPONDING_VERSION,
    LICENSE_SERVER_AND_CLIENT_TIME_NOT_SYNCHRONIZED
  }
}
