/*
 * Tracks the progress of a loading task for data binding: current step, maximum, status lines and
 * a busy flag, each raising PropertyChanged when it changes, with Step raising it every time. The
 * counter uses Interlocked operations and the maximum a private lock, so several threads may
 * advance or extend the progress concurrently.
 */
using BLCommon;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace VM
{
  public class LoadingAction : IAction, INotifyPropertyChanged
  {
    private bool mTaskInProgress;
    private int mProgressMax;
    private int mProgressState;

    private object mProgressMaxLock = new object();
    public LoadingAction()
    {

    }

    private System.Collections.ObjectModel.ObservableCollection<string> mStatusInformation = new System.Collections.ObjectModel.ObservableCollection<string>();

    public int ProgressState
    {
      get
      {
        return mProgressState;
      }
      set
      {
        // Swapping atomically and comparing with the returned old value means a notification is
        // raised only for a real change, even while Step runs on another thread.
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
        // IncreaseMaxBy already holds this lock when it calls the setter; the Monitor lock is
        // reentrant, so the nested entry on the same thread does not block.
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

    public System.Collections.ObjectModel.ObservableCollection<string> StatusInformation 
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
      // An increment always produces a new value, so the notification needs no check.
      Interlocked.Increment(ref mProgressState);
      NotifyPropertyChanged("ProgressState");
    }

    public void IncreaseMaxBy(int _i)
    {
      // The lock makes the read, the sum and the write one unit: with a max of 4 and calls adding
      // 2 and 6 from two threads, the max ends at 12.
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
