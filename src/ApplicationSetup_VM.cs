using NewBL;

namespace VM
{
  /// <summary>
  /// One brachytherapy application setup of a plan in the gallery's object list.
  /// </summary>
  public class ApplicationSetup_VM
  {
    public ApplicationSetup_VM(ApplicationSetup _application_setup, Plan_VM _plan)
    {
      DataObject = _application_setup;
      PatientObjects = _plan;
      Name = _application_setup.ApplicationSetupName;
      Number = _application_setup.ApplicationSetupNumber ?? 0;
      Type = _application_setup.ApplicationSetupType;
    }

    public ApplicationSetup DataObject { get; }

    public IPatientObjects_VM PatientObjects { get; }

    public string Name { get; }

    public int Number { get; }

    public string Type { get; }
  }
}
