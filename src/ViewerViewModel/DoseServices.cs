/*
 * Tracks whether dose can be shown for the current plan and frame of reference, and provides dose
 * values, units and the distance to the nearest dose frame. UpdateServices swaps plan, frame and
 * plan logic together and recomputes IsDoseToDisplay. That flag, together with LiveDoseActive and
 * DoseDrawing, decides ShowDoseToFrameDistance, which is recomputed whenever any of them changes.
 * Queries go through PlanBL and give null when it is null.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MathNet.Spatial.Euclidean;
using BL;
using DM;

namespace VM.ViewerViewModel
{
  public class DoseServices : IDoseServices, INotifyPropertyChanged
  {
    public DoseServices(IPlan _plan, IFrameOfReference _for, IPlanDBL _planBL)
    {
      UpdateServices(_plan, _for, _planBL);
    }
		   
    public bool IsDoseToDisplay
    {
      get { return mIsDoseToDisplay; }
      private set
      {
        if (value != mIsDoseToDisplay)
        {
          mIsDoseToDisplay = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// The public setter takes any value, but the next change to the live-dose, drawing or plan
    /// inputs recomputes it.
    /// </summary>
    public bool ShowDoseToFrameDistance
    {
      get { return mShowDoseToFrameDistance; }
      set
      {
        if (value != mShowDoseToFrameDistance)
        {
          mShowDoseToFrameDistance = value;
          NotifyPropertyChanged();
        }
      }
    }

    public bool LiveDoseActive
    {
      get { return mLiveDoseActive; }
      set
      {
        if (value != mLiveDoseActive)
        {
          mLiveDoseActive = value;
          // The flag is recomputed before this property's own notification, so listeners see
          // ShowDoseToFrameDistance change first.
          UpdateShowDoseToFrameDistance();
          NotifyPropertyChanged();
        }
      }
    }

    public DoseDrawing    DoseDrawing
    {
      get { return mDoseDrawing; }
      set
      {
        if (value != mDoseDrawing)
        {
          mDoseDrawing = value;
          UpdateShowDoseToFrameDistance();
          NotifyPropertyChanged();
        }
      }
    }

    public double? DistanceToDoseFrame
    {
      get { return mDistanceToDoseFrame; }
      set
      {
        if (value != mDistanceToDoseFrame)
        {
          mDistanceToDoseFrame = value;
          NotifyPropertyChanged();
        }
      }
    }

    public void GetDoseValue(Point3D? _position, out double? _dose_value, out DoseUnits? _units)
    {
      // A null position gives a null dose while the units are still queried. A null PlanBL leaves
      // both outputs null.
      _dose_value = null;

      if (_position.HasValue)
        _dose_value = PlanBL?.GetPlanDoseValue(_position.Value, FOR, Plan);

      _units = PlanBL?.GetPlanDoseUnits(Plan);
		}

    public void UpdateServices(IPlan _plan, IFrameOfReference _for, IPlanDBL _planBL)
    {
      // All three are replaced before the recompute, so the flag always reflects the new set.
      Plan = _plan;
      FOR = _for;
      PlanBL = _planBL;
      // When Plan is null, there is no dose to display.
      UpdateIsDoseToDisplay();
    }
    
    public void UpdateDistanceToDoseFrame(CoordinateSystem _combined_tranformation)
    {
      // Without dose, the distance is cleared to null instead of queried, so a distance from an
      // earlier plan is not kept.
      if (IsDoseToDisplay)
      {
				DistanceToDoseFrame = PlanBL?.GetDistanceToClosestFrame(_combined_tranformation, FOR, Plan);
			}
      else
      {
        DistanceToDoseFrame = null;
      }
    }

    // Provides INotifyPropertyChanged interface
    public event PropertyChangedEventHandler PropertyChanged;

    IPlan Plan { get; set; }
    IFrameOfReference FOR { get; set; }
    IPlanDBL PlanBL { get; set; }

    void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    void UpdateIsDoseToDisplay()
    {
      // Dose is shown if either a plan dose or beam doses exist; a null Plan or PlanBL counts as
      // having no dose.
      IsDoseToDisplay = Plan != null && ((PlanBL?.HasDoseFromPlanDose(Plan) ?? false) || (PlanBL?.HasDoseFromBeamDoses(Plan) ?? false));
      // The display flag depends on IsDoseToDisplay, so it must be recomputed after it.
      UpdateShowDoseToFrameDistance();
    }

    void UpdateShowDoseToFrameDistance()
    {
      // The distance is only shown when live dose is active or a dose drawing mode other than OFF
      // is selected.
      if (IsDoseToDisplay)
        ShowDoseToFrameDistance = LiveDoseActive || (DoseDrawing != DoseDrawing.OFF);
      else
        ShowDoseToFrameDistance = false;
    }

    private bool mIsDoseToDisplay;
    private bool mShowDoseToFrameDistance;
    private DoseDrawing mDoseDrawing;
    private double? mDistanceToDoseFrame;
    private bool mLiveDoseActive;
  }
}
