/*
 * Approval states of a plan or object, including undefined and unknown.
 */
namespace VM.NewViewModel
{
    public enum ApprovalStatusVM
    {
        UNDEFINED,
        UNKNOWN,
        APPROVED,
        UNAPPROVED,
        REJECTED
    }
}
