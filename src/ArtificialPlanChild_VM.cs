namespace VM
{
  /// <summary>
  /// Placeholder row under a plan that has neither beams nor application setups.
  /// </summary>
  public class ArtificialPlanChild_VM
  {
    public ArtificialPlanChild_VM(Plan_VM _plan)
    {
      PatientObjects = _plan;
    }

    public IPatientObjects_VM PatientObjects { get; }
  }
}
