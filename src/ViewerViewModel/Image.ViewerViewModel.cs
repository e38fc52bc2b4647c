/*
 * States of an image view, from initializing or loading to unsupported, unavailable or missing
 * image data.
 */
using System.Windows;

namespace VM.ViewerViewModel
{
    public enum ImageViewStatus
    {
        UNDEFINED,
        INITIALIZING,
        NORMAL,
        LOADING,
        UNSUPPROTED_IMAGE_DATA,
        UNAVAILABLE_IMAGE_DATA,
        NO_IMAGE_AT_POSITION
    }
}
