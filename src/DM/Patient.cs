/*
 * Holds patient, frame-of-reference and approval data. A patient's Name and ID are written through
 * the inherited Set helper, while BirthDate, the frame UID fixed at construction and the approval
 * fields are plain properties.
 */
using System;

namespace DM
{
  public class Patient : DataObject, IPatient
  {
    public string Name
    {
      get { return mName; }
      set { Set(ref mName, value); }
    }

    public string ID
    {
      get { return mID; }
      set { Set(ref mID, value); }
    }

    public DateTime? BirthDate { get; set; }

    private string mName;
    private string mID;
  }

  public class FrameOfReference : IFrameOfReference
  {
    public FrameOfReference(string _uid)
    {
      UID = _uid;
    }

    public string UID { get; }
  }

  public class ApprovalModule : IApprovalModule
  {
    public NewBL.NewBL_ApprovalStatus ApprovalStatus { get; set; }

    public string ReviewerName { get; set; }

    public DateTime? ReviewDateTime { get; set; }
  }
}
