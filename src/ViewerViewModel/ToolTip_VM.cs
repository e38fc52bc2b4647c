/*
 * Bindable tooltip state: a visibility flag, an anchor position and the list of information
 * entries to show. Setting Position also moves PositionX and PositionY to 20 units right of and
 * below the anchor. Each setter raises PropertyChanged only on a real change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VM.ViewerViewModel
{
  public class ToolTip_VM : IToolTip_VM, INotifyPropertyChanged
  {
    public ToolTip_VM()
    {

    }

    public event PropertyChangedEventHandler PropertyChanged;

    public Boolean IsToolTipVisible
    {
      get
      {
        return mIsToolTipVisible;
      }
      set
      {
        if (value != mIsToolTipVisible)
        {
          mIsToolTipVisible = value;

          NotifyPropertyChanged();
        }
      }
    }

    public Point? Position
    {
      get
      {
        return mPosition;
      }
      set
      {
        if(mPosition != value)
        {
          mPosition = value;

          // A null Position leaves PositionX and PositionY at their last values. With Position
          // (100, 50) and the offset of 20, PositionX becomes 120 and PositionY becomes 70, and
          // their notifications fire before the one for Position.
          if(mPosition.HasValue)
          {
            PositionX = mPosition.Value.X + mXYOffset;
            PositionY = mPosition.Value.Y + mXYOffset;
          }

          NotifyPropertyChanged();
        }
      }
    }

    public double PositionX
    {
      get
      {
        return mPositionX;
      }
      private set
      {
        if (value != mPositionX)
        {
          mPositionX = value;

          NotifyPropertyChanged();
        }
      }
    }

    public double PositionY
    {
      get
      {
        return mPositionY;
      }
      private set
      {
        if (value != mPositionY)
        {
          mPositionY = value;

          NotifyPropertyChanged();
        }
      }
    }

    public System.Collections.Generic.IReadOnlyList<ITooltipInfo> TooltipInfoList
    {
      get
      {
        return mTooltipInfoList;
      }

      set
      {
        if (value != mTooltipInfoList)
        {
          mTooltipInfoList = value;

          NotifyPropertyChanged();
        }
      }
    }

    public void SetInformationToDisplay(System.Collections.Generic.IReadOnlyList<ITooltipInfo> _new_information)
    {
      // The list is compared by reference, so passing the same list instance again raises no
      // notification.
      TooltipInfoList = _new_information;
    }

    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private Boolean mIsToolTipVisible;
    private Point? mPosition;
    /// <summary>
    /// Both coordinates read -1 until a Position with a value has been set.
    /// </summary>
    private double mPositionY = -1;
    private double mPositionX = -1;
    private double mXYOffset = 20;
    private System.Collections.Generic.IReadOnlyList<ITooltipInfo> mTooltipInfoList;
  }
}
