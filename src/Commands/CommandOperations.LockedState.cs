/*
 * A command that toggles a Folder_VM's lock request: each settled state becomes its pending
 * opposite, and each pending state reverts to the settled state it came from.
 */
using System;
using System.Windows.Input;
using VM.FoldersSetup;

namespace VM.Commands
{
    public class SetLockedStateCommand : ICommand
    {
        #region ICommand implementation
        public event EventHandler CanExecuteChanged { add { } remove{} }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            var folder = parameter as Folder_VM;
            if (folder == null)
                return;
            
            // For example, running the command twice on IS_UNLOCEKED gives WILL_BE_LOCKED and then
            // IS_UNLOCEKED again. IS_BEEING_LOCKED has no case, so a folder in that state is left
            // unchanged.
            switch (folder.LockedState)
            {
                case LockedState_VM.IS_UNLOCEKED:
                    folder.LockedState = LockedState_VM.WILL_BE_LOCKED;
                    break;
                case LockedState_VM.WILL_BE_LOCKED:
                    folder.LockedState = LockedState_VM.IS_UNLOCEKED;
                    break;
                case LockedState_VM.IS_LOCKED:
                    folder.LockedState = LockedState_VM.WILL_BE_UNLOCKED;
                    break;
                case LockedState_VM.WILL_BE_UNLOCKED:
                    folder.LockedState = LockedState_VM.IS_LOCKED;
                    break;
            }
        }
        #endregion
    }
}
