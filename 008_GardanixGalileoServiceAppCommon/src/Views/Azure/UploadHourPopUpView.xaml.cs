/*
 * Builds a user control whose constructor just calls InitializeComponent, so its content comes
 * from the matching XAML markup.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Azure
{
	/// <summary>
	/// Interaction logic for UploadHourPopUpView.xaml
	/// </summary>
	public partial class UploadHourPopUpView : UserControl
	{
		public UploadHourPopUpView()
		{
			InitializeComponent();
		}
	}
}
