/*
 * Copies a data-model approval module's status, reviewer name and review time into read-only
 * properties when built, and keeps the source module as DataObject.
 */
using System;
using VM.NewViewModel;

namespace VM
{
  /// <summary>
  /// The approval of a plan: status, reviewer and review time.
  /// </summary>
  public class ApprovalModule_VM
  {
    public ApprovalModule_VM(DM.IApprovalModule _approval_module)
    {
      DataObject = _approval_module;
      // The enum is converted by its numeric value, so the two status enums must keep matching
      // values.
      ApprovalStatus = (ApprovalStatusVM)_approval_module.ApprovalStatus;
      ReviewerName = _approval_module.ReviewerName;
      ReviewDateTime = _approval_module.ReviewDateTime;
    }

    public DM.IApprovalModule DataObject { get; }

    public ApprovalStatusVM ApprovalStatus { get; }

    public string ReviewerName { get; }

    public DateTime? ReviewDateTime { get; }
  }
}
