/*
 * Stands for the case where no database is present: an IInformation entry with no state whose Type
 * getter returns NO_DATABASE.
 */
using System;

namespace VM
{
  public class InformationNoDatabase_VM : IInformation
  {
    public ulong ID { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string Text { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public DateTime Time { get { throw new NotImplementedException(); } }
    public InformationType Type { get { return VM.InformationType.NO_DATABASE; } set { throw new NotImplementedException(); } }
  }

}
