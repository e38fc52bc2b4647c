using System.Collections.ObjectModel;

namespace BLCommon
{
  /// <summary>
  /// Progress sink handed to long business-layer tasks.
  /// </summary>
  public interface IAction
  {
    bool TaskInProgress { get; set; }

    int ProgressState { get; set; }

    int ProgressMax { get; set; }

    ObservableCollection<string> StatusInformation { get; set; }

    void Step();

    void IncreaseMaxBy(int _i);
  }
}
