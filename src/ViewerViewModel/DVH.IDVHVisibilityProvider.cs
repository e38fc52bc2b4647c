/*
 * Tells whether a given DVH is visible or highlighted.
 */
using DM;

namespace VM.ViewerViewModel
{
    public interface IDVHVisibilityProvider
    {
        bool IsVisible(IDVH _dvh_dm);
        bool IsHighlighted(IDVH _dvh_dm);
    }
}
