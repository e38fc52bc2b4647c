/*
 * Two parameter-driven commands: one copies a string to the clipboard and one shows a file in
 * Explorer. Both are always executable and never raise CanExecuteChanged. Failures and user
 * actions are written to the application log.
 */
using System;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using Log;
using System.Windows;

namespace VM.Commands
{
    public class CopyStringToClipboard : ICommand
    {
        #region Interface ICommand implementation

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The empty add and remove accessors discard subscribers, so the command never signals a
        /// change in whether it can run.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add {} remove {}
        }

        public void Execute(object parameter)
        {
            // A parameter that is not a string is ignored silently.
            string text = parameter as string;
            if (text == null)
                return;

            // A failure to set the clipboard is logged as a warning instead of being thrown to the
            // UI. The logger may be null, so the warning is dropped in that case.
            try
            {
                Clipboard.SetText(text);                
            }
            catch (Exception _e)
            {
                var logger = LogManager.GetLogger();
                logger?.Warn(_e);
            }
        }
        #endregion
    }

    public class OpenFileLocation : ICommand
    {
        #region Interface ICommand implementation

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { } remove { }
        }

        public void Execute(object parameter)
        {
            string file_path = parameter as string;
            if (file_path == null)
                return;
            
            // The not-found message is the default and is replaced only when the file exists, so a
            // missing path is still logged.
            string log_entry = string.Format("File location '{0}' not found", file_path);

            if (File.Exists(file_path))
            {
                log_entry = string.Format("User action: Open file location {0}", file_path);
                // The /select switch opens the containing folder with the file highlighted, and
                // the quotes keep paths with spaces as one argument.
                Process.Start("explorer.exe", "/select,\"" + file_path + "\"");
            }
            
            LogManager.GetLogger()?.Info(log_entry);
        }
        #endregion
    }
}
