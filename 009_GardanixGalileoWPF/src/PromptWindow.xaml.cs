/*
 * Builds a modal prompt whose factory methods choose which of the Input, Password, OK and YesNo
 * controls are visible and set the message text. The factories only build the window; the caller
 * shows it and reads DialogResult, plus the input or password control's content. OK and Yes give
 * true, No gives false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace Gardanix.Galileo.WPF
{
    public partial class PromptWindow
    {
        public PromptWindow()
        {
            InitializeComponent();
            // The owner is the first application window whose title does not start with "debug",
            // ignoring case; if none matches it is null.
            this.Owner = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(w => !w.Title.StartsWith("debug", System.StringComparison.OrdinalIgnoreCase));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        public PromptWindow(string message) : this()
        {
            // Non-breaking spaces (char 160) become ordinary spaces so the message can wrap at
            // them.
            message = message.Replace((char)160, ' ');
            Message.Text = message;
        }
        /// <summary>
        /// Unlike the other factories, this keeps the title set in markup.
        /// </summary>
        public static PromptWindow ShowInputPrompt(string message)
        {
            return new PromptWindow(message)
            {
                Input = { Visibility = Visibility.Visible },
                OK = { Visibility = Visibility.Visible },
                YesNo = { Visibility = Visibility.Hidden },
                Password = { Visibility = Visibility.Hidden }
            };
        }
        public static PromptWindow ShowMessage(string message)
        {
            var promptWindow = new PromptWindow(message)
                          {
                              Title = "",
                              Input = { Visibility = Visibility.Hidden },
                              Password = { Visibility = Visibility.Hidden },
                              OK = { Visibility = Visibility.Visible },
                              YesNo = { Visibility = Visibility.Hidden }
                          };
            // Focus is requested before the window is shown.
            promptWindow.OK.Focus();
            return promptWindow;
        }

        public static PromptWindow ShowInputPromptQuestion(string message)
        {
            return new PromptWindow(message)
                          {
                              Title = "",
                              Input = { Visibility = Visibility.Hidden },
                              Password = { Visibility = Visibility.Hidden },
                              OK = { Visibility = Visibility.Hidden },
                              YesNo = { Visibility = Visibility.Visible }
                          };
        }

        public static PromptWindow ShowPassword(string message)
        {
            var promptWindow = new PromptWindow(message)
            {
                Title = "",
                Input = { Visibility = Visibility.Hidden },
                Password = { Visibility = Visibility.Visible },
                OK = { Visibility = Visibility.Visible },
                YesNo = { Visibility = Visibility.Hidden }
            };
            promptWindow.Password.Focus();
            return promptWindow;
        }



        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            DialogResult = true;
            this.Close();
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void Input_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Return is checked on key up, and it completes the prompt the same way as clicking
            // OK.
            if (e.Key == Key.Return)
                OK_Click(this.OK, new RoutedEventArgs());
        }
   }
}
