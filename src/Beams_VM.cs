using System.Collections.ObjectModel;
using System.ComponentModel;

namespace VM
{
  /// <summary>
  /// The beams of a plan; rebuilt when the plan reports a change of its beams.
  /// </summary>
  public class Beams_VM
  {
    public Beams_VM(Plan_VM _plan)
    {
      Plan = _plan;
      mDataObject = _plan.DataObject;
      // Kept in a field, because only this instance can be removed again.
      mPropertyChangedHandler = Usuals.EventTools.PropertyChangedEventHandlerDispatched(Plan_PropertyChanged);
      mDataObject.PropertyChanged += mPropertyChangedHandler;
      UpdateBeams();
    }

    public Plan_VM Plan { get; }

    public ObservableCollection<Beam_VM> Beams { get; } = new ObservableCollection<Beam_VM>();

    public void ReleaseReferences()
    {
      if (mDataObject != null)
      {
        mDataObject.PropertyChanged -= mPropertyChangedHandler;
        mDataObject = null;
      }
      RemoveAll();
    }

    private void Plan_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      if (_e.PropertyName == "Beams" && mDataObject != null)
      {
        UpdateBeams();
      }
    }

    /// <summary>
    /// One at a time, so that each removal is announced.
    /// </summary>
    private void RemoveAll()
    {
      while (Beams.Count > 0)
      {
        Beams.RemoveAt(Beams.Count - 1);
      }
    }

    private void UpdateBeams()
    {
      RemoveAll();
      if (mDataObject.Beams == null)
      {
        return;
      }
      foreach (var beam in mDataObject.Beams)
      {
        Beams.Add(new Beam_VM(beam, Plan));
      }
    }

    private DM.IPlan mDataObject;
    private readonly PropertyChangedEventHandler mPropertyChangedHandler;
  }

  /// <summary>
  /// One beam of a plan in the gallery's object list.
  /// </summary>
  public class Beam_VM
  {
    public Beam_VM(NewBL.Beam _beam, Plan_VM _plan)
    {
      DataObject = _beam;
      PatientObjects = _plan;
      Name = _beam.Name;
      Number = _beam.Number ?? 0;
      Description = _beam.Description;
      Technique = (BeamTechniqueType_VM)_beam.BeamTechniqueType;
    }

    public NewBL.Beam DataObject { get; }

    public IPatientObjects_VM PatientObjects { get; }

    public string Name { get; }

    public int Number { get; }

    public string Description { get; }

    public BeamTechniqueType_VM Technique { get; }
  }
}
