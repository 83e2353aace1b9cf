/*
 * Defines a bindable retest row with step, name, condition, result, status, expansion state and an
 * Execute action with its CanExecute flag.
 */
using System.ComponentModel;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.WPF.ViewModels.Retesting
{
	public interface IEOLRetestRowViewModel : INotifyPropertyChanged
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
