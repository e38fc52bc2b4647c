using System.ComponentModel;

namespace VM.ViewerViewModel
{
  /// <summary>
  /// One line of the viewer's tooltip: the information of an element under the mouse.
  /// </summary>
  public class TooltipInfo : ITooltipInfo
  {
    public TooltipInfo(string _tool_tip)
    {
      ToolTip = _tool_tip;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string ToolTip { get; }
  }
}
