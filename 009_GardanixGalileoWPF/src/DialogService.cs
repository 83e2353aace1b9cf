/*
 * Shows modal prompt windows on the UI thread and hands their result back to the caller. Each
 * method runs its window inside Execute.OnUIThread, which waits for the delegate to finish, and
 * copies the outcome into a local that the closure writes, so the value returned is the one chosen
 * when the dialog closed.
 */
using System;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF
{
    public class DialogService : IDialogService
    {
        public void ShowPrompt(string message)
        {
            Execute.OnUIThread(() => {
                PromptWindow.ShowMessage(message).ShowDialog();
            });
        }

        public T ReadUserInput<T>(string message) where T : IConvertible
        {
            object input = default(T);
            Execute.OnUIThread(() => {
                // Repeats until the text converts to T: with T as int, "12a" reopens the prompt
                // and "12" returns 12, and for non-string types an empty entry reopens it too.
                while(true)
                {
                    var window = PromptWindow.ShowInputPrompt(message);
                    window.ShowDialog();
                    try
                    {
                        input = Convert.ChangeType(window.Input.Text, typeof(T));
                    }
                    catch { continue; }
                    break;
                }
            });
            return (T)input;
        }

        public bool ShowPromptQuestion(string message)
        {
            bool dialogResult = false;
            Execute.OnUIThread(() => {
                var window = PromptWindow.ShowInputPromptQuestion(message);
                dialogResult = window.ShowDialog() ?? false;
            });
            return dialogResult;
        }

        public string ShowPasswordPrompt(string message)
        {
            string password = "";
            Execute.OnUIThread(() => {
                var window = PromptWindow.ShowPassword(message);
                var dialogResult = window.ShowDialog();
                // A null dialog result gives null, false keeps the empty string, and true returns
                // the typed password.
                if (dialogResult == null) { password = null; return; }
                if (dialogResult.Value) { password = window.Password.Password; } 
            });
            return password;
        }
    }
}
