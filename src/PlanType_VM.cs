/*
 * Plan modality types. External-beam variants are grouped by particle, brachytherapy variants by
 * dose rate or method, and undefined and unknown are separate values.
 */
namespace VM
{
    public enum PlanType_VM
    {
        UNDEFINED,
        UNKNOWN,
        EXTERNAL,
        EXTERNAL_ELECTRON,
        EXTERNAL_NEUTRON,
        EXTERNAL_PROTON,
        EXTERNAL_PHOTON,
        EXTERNAL_PHOTON_ELECTRON,
        BRACHY,
        BRACHY_HDR,
        BRACHY_LDR,
        BRACHY_MANUAL,
        BRACHY_MDR,
        BRACHY_PDR
    }
}
