// Stand-in for DevExpress.Xpf.Core's DXMessageBox (a themed WPF message box): shown through the
// plain System.Windows.MessageBox.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption = "")
        {
            return MessageBox.Show(messageBoxText, caption);
        }
    }
}
