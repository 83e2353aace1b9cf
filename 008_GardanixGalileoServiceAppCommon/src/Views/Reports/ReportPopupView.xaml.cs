/*
 * Window that prints itself once its content first renders, if its view model requests automatic
 * printing.
 */
using System.Windows;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
	/// <summary>
	/// Interaction logic for ReportPopupView.xaml
	/// </summary>
	public partial class ReportPopupView : Window
	{
		public ReportPopupView()
		{
			InitializeComponent();
			this.ContentRendered += OnContentRendered;
		}

		private void OnContentRendered(object sender, System.EventArgs e)
		{
			// A null DataContext passes through as null, while a DataContext of any other type
			// throws here.
			var dataContext = (ReportPopupViewModel)this.DataContext;
			if (dataContext?.AutoPrint == true)
				MediaExtensions.PrintWindow(this, true);
		}
	}
}
