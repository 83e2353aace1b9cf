/*
 * Defines a bindable test row with the same members as IEOLRetestRowViewModel: display fields,
 * status, expansion state and an Execute action.
 */
using System.ComponentModel;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
	public interface ITestRowViewModel : INotifyPropertyChanged
	{
		int? Step { get; }
		string Name { get; }
		string Condition { get; }
		string Result { get; }
		TestStatus Status { get; }
		bool IsExpanded { get; set; }
		bool CanExpand { get; }
		bool CanExecute { get; }
		void Execute();
	}
}
