/*
 * Enumerations for a beam's delivery technique and for how far a plan's referenced images have
 * been loaded.
 */
using BL;

namespace VM
{
    public enum BeamTechniqueType_VM
    {
        UNDEFINED,
        UNKNOWN,
        STATIC,
        ARC,
        IMRT,
        VMAT
    }

    public enum ReferencedImagesState_VM
    {
        UNDEFINED,
        NOT_REFERENCED_IMAGES,
        ANY_REFERENCED_IMAGE_LOADED,
        NOT_ALL_REFERENCED_IMAGES_LOADED,
        ALL_REFERENCED_IMAGES_LOADED
    }
}
