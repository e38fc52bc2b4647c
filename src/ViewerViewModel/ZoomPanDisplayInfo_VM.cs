/*
 * Bindable container for a zoom and pan display: two rectangles for the image and the movable
 * view, a window bar rectangle, a position and a maximum size. It computes nothing itself. Each
 * setter raises PropertyChanged only when the new value differs, and the comparison is by value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VM.ViewerViewModel
{
  /// <summary>
  /// Zoom Pan display Information.
  /// Holds information about the rectangle to display the real image information inside of the bigger image (ImageRectangle).
  /// Holds the position of the movable image inside of the background image (View rectangle).
  /// </summary>
  public class ZoomPanDisplayInfo_VM : INotifyPropertyChanged
  {
    public ZoomPanDisplayInfo_VM()
    {
      // Rect is a value type, and new Rect() equals the fields' default, so these assignments
      // raise no notification. They leave both rectangles at zero position and size.
      BaseImageRectangle = new Rect();
      ViewRectangle = new Rect();
    }

    public Rect ViewRectangle
    {
      get
      {
        return mViewRectangle;
      }

      set
      {
        // Because Rect and Point compare by value, assigning an equal rectangle from a fresh
        // computation raises nothing.
        if (value != mViewRectangle)
        {
          mViewRectangle = value;
          NotifyPropertyChanged();
        }
      }
    }
    
    public Rect BaseImageRectangle
    {
      get
      {
        return mBaseImageRectangle;
      }
      set
      {
        if (value != mBaseImageRectangle)
        {
          mBaseImageRectangle = value;
          NotifyPropertyChanged();
        }
      }
    }

    public Rect WindowBarRectangle
    {
      get
      {
        return mWindowRect;
      }
      set
      {
        if(value != mWindowRect)
        {
          mWindowRect = value;
          NotifyPropertyChanged();
        }
      }
    }

    public Point Position
    {
      get
      {
        return mPosition;
      }
      set
      {
        if(value != mPosition)
        {
          mPosition = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// MaxSize starts at zero and is not checked against any range here.
    /// </summary>
    public Int32 MaxSize
    {
      get
      {
        return mMaxSize;
      }
      set
      {
        if(value != mMaxSize)
        {
          mMaxSize = value;
          NotifyPropertyChanged();
        }
      }
    }

    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private Int32 mMaxSize;
    private Point mPosition;
    private Rect mBaseImageRectangle;
    private Rect mViewRectangle;
    private Rect mWindowRect;
  }
}
