using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views
{
    /// <summary>
    /// Interaction logic for DebugView.xaml
    /// </summary>
    public partial class DebugView : Window
    {
        public DebugView()
        {
            // Loads the XAML layout, which wires LogsText_TextChanged to the log box.
            InitializeComponent();
        }

        /// <summary>
        /// As the text changes, this event fires so that
        /// the text box can be scrolled down. 
        /// </summary>
        private void LogsText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest appended log line in view after every text change.
            LogsText.ScrollToEnd();
        }
    }
}
