/*
 * Folder lock states: two settled ones, two pending changes, and an in-progress locking state.
 */
namespace VM.FoldersSetup
{
    public enum LockedState_VM
    {
        IS_UNLOCEKED,
        WILL_BE_LOCKED,
        IS_BEEING_LOCKED,
        IS_LOCKED,
        WILL_BE_UNLOCKED
    }
}
