/*
 * Creates a user control that only loads its paired XAML markup through InitializeComponent and
 * adds no logic of its own.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Azure
{
	/// <summary>
	/// Interaction logic for AzureUploadHourView.xaml
	/// </summary>
	public partial class AzureUploadHourView : UserControl
	{
		public AzureUploadHourView()
		{
			InitializeComponent();
		}
	}
}
