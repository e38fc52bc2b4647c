/*
 * Wraps an ErrorWarning_VM as an IInformation entry whose Type getter returns WARNING and whose
 * Text getter returns null; the warning handed to the constructor is its only state.
 */
using System;

namespace VM
{
  public class InformationDatabaseError_VM : VM.IInformation
  {
    public InformationDatabaseError_VM(ErrorWarning_VM _warning)
    {
      Warning = _warning;
    }

    /// <summary>
    /// Set only by the constructor, so it holds whatever was passed in, null included.
    /// </summary>
    public ErrorWarning_VM Warning { get; private set; }

    public ulong ID { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string Text { get { return null; } set { throw new NotImplementedException(); } }
    public DateTime Time { get { throw new NotImplementedException(); } }
    public InformationType Type { get { return InformationType.WARNING; } set { throw new NotImplementedException(); } }
  }
}
