/*
 * Keeps the information panel's messages in an observable list that is exposed read-only. A
 * persistent message is inserted just after the earlier persistent ones and ahead of every
 * ordinary message, so persistent messages keep their own order at the top.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace VM
{
  /// <summary>
  /// The messages of the information panel; persistent messages stay at the top.
  /// </summary>
  public class InformationContainer : IInformationContainer
  {
    public InformationContainer()
    {
      Information = new ReadOnlyObservableCollection<object>(mInformation);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ReadOnlyObservableCollection<object> Information { get; }

    public void AddInformation(object _information)
    {
      mInformation.Add(_information);
    }

    public void AddPersistentInformation(object _information)
    {
      // For example, with two persistent messages present, the next one goes in at index 2 and the
      // count becomes 3.
      mInformation.Insert(mPersistentCount++, _information);
    }

    private readonly ObservableCollection<object> mInformation = new ObservableCollection<object>();
    private int mPersistentCount = 0;
  }
}
