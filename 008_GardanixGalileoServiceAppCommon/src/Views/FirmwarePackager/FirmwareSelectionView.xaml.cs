/*
 * An empty user control that adds nothing beyond what UserControl itself provides.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.FirmwarePackager {
    public class FirmwareSelectionView : UserControl {
    }
}
