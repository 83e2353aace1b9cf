using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Retesting
{
    /// <summary>
    /// Interaction logic for EOLRetestSequenceDisplayView.xaml
    /// </summary>
    public partial class EOLRetestSequenceDisplayView : UserControl
    {
        public EOLRetestSequenceDisplayView()
        {
            // Loads the XAML layout, which wires Values_SelectionChanged to the grid.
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
            if (e.AddedItems.Count > 0)
            {
                (sender as DataGrid).UnselectAllCells();
            }
        }
    }
}
