/*
 * Tooltip contract: visibility, an optional position, and replacement of the displayed entries.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace VM.ViewerViewModel
{
    public interface IToolTip_VM : INotifyPropertyChanged
    {
        bool IsToolTipVisible { get; set; }
        /// <summary>
        /// This is nullable, so no position can be set.
        /// </summary>
        Point? Position { get; set; }

        /// <summary>
        /// The whole list is supplied at once, replacing the previous entries.
        /// </summary>
        void SetInformationToDisplay(IReadOnlyList<ITooltipInfo> _new_information);
    }

    public interface ITooltipInfo : INotifyPropertyChanged
    {
        string ToolTip { get; }
    }
}
