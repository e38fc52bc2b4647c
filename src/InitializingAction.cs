/*
 * Tracks the progress of an initializing task for data binding: a step counter, its maximum, a
 * list of status lines and a busy flag. Each setter raises PropertyChanged only when the value
 * really changes, and Step always raises it. ProgressState is changed through Interlocked, and
 * ProgressMax under its own lock, so workers may call Step and IncreaseMaxBy from several threads
 * at once.
 */
using BLCommon;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections.ObjectModel;

namespace VM
{
  public class InitializingAction : IAction, INotifyPropertyChanged
  {
    private bool mTaskInProgress;
    private int mProgressMax;
    private int mProgressState;

    private object mProgressMaxLock = new object();

    public InitializingAction()
    {

    }

    private ObservableCollection<string> mStatusInformation = new ObservableCollection<string>();

    public int ProgressState
    {
      get
      {
        return mProgressState;
      }
      set
      {
        // Exchange hands back the previous value, so the write and the change check are one atomic
        // step and a concurrent Step cannot make the comparison stale.
        int oldValue = Interlocked.Exchange(ref mProgressState, value);
        if (oldValue != value)
          NotifyPropertyChanged("ProgressState");
      }
    }

    public int ProgressMax
    {
      get
      {
        return mProgressMax;
      }
      set
      {
        // The same lock taken in IncreaseMaxBy; Monitor locks are reentrant, so that caller can
        // enter here again on its own thread.
        lock (mProgressMaxLock)
        {
          if (value != mProgressMax)
          {
            mProgressMax = value;
            NotifyPropertyChanged("ProgressMax");
          }
        }
      }
    }

    public ObservableCollection<string> StatusInformation
    {
      get
      {
        return mStatusInformation;
      }
      set
      {
        if (value != mStatusInformation)
        {
          mStatusInformation = value;
          NotifyPropertyChanged("StatusInformation");
        }
      }
    }

    public bool TaskInProgress
    {
      get
      {
        return mTaskInProgress;
      }
      set
      {
        if (value != mTaskInProgress)
        {
          mTaskInProgress = value;
          NotifyPropertyChanged("TaskInProgress");
        }
      }
    }

    public void Step()
    {
      // Incrementing always changes the value, so the notification is raised on every call with no
      // comparison.
      Interlocked.Increment(ref mProgressState);
      NotifyPropertyChanged("ProgressState");
    }

    public void IncreaseMaxBy(int _i)
    {
      // Holding the lock across the read, the add and the setter keeps two concurrent callers from
      // losing an increment: a max of 10 followed by calls with 3 and 5 always ends at 18.
      lock(mProgressMaxLock)
        ProgressMax += _i;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
