using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Testing
{
    /// <summary>
    /// Interaction logic for TestSequenceDisplayView.xaml
    /// </summary>
    public partial class TestSequenceDisplayView : UserControl
    {
        public TestSequenceDisplayView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// As the model changes we cannot let the selection remain
        /// so remove all selcted rows.
        /// </summary>
        private void Values_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only clears when rows were added, so the unselect it triggers, which adds none, does
            // not clear again.
            if(e.AddedItems.Count > 0)
            {
                (sender as DataGrid).UnselectAllCells();
            }
        }
    }
}
