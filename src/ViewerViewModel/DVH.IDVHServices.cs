/*
 * DVH display contract: whether there is a DVH to show, the visibility of the panel and the mode
 * button, and an update from a plan.
 */
using System.Windows;
using System.ComponentModel;

namespace VM.ViewerViewModel
{
    public enum DvhMode
    {
        /// <summary>
        /// These select a relative or an absolute DVH display.
        /// </summary>
        DVH_RELATIVE,
        DVH_ABSOLUTE
    }

    public interface IDVHServices : INotifyPropertyChanged
    {
        bool IsDvhToDisplay { get; }
        Visibility DVHViewVisibility { get; set; }
        Visibility DvhModeButtonVisibility { get; set; }
        
        void UpdateServices(DM.IPlan _plan); 
    }
}
