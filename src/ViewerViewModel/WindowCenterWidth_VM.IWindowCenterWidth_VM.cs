/*
 * Window center and width of the image display: read-only values, flags for the info display and
 * adjustment, and reset or explicit setting.
 */
using System.ComponentModel;

namespace VM.ViewerViewModel
{
    public interface IWindowCenterWidth_VM : INotifyPropertyChanged
    {
        double WindowCenter { get; }
        double WindowWidth { get; }
        bool IsWindowCenterWidthInfoVisible { get; set; }
        bool IsWindowCenterWidthAdjustmentEnabled { get; set; }

        void ResetWindowCenterWidth();
        /// <summary>
        /// Both values are set in one call, since they are exposed read-only.
        /// </summary>
        void SetWindowCenterAndWidth(double _center, double _width);
    }
}
