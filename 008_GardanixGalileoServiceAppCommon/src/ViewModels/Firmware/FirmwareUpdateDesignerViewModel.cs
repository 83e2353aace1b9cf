/*
 * Supplies design-time sample data for the firmware update screen: it calls the base constructor
 * with null services, a fresh TextTranslator and the updates-detected flag set, then fills Modules
 * with six identical rows.
 */
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
	public class FirmwareUpdateDesignerViewModel : FirmwareUpdateViewModel
	{
		public FirmwareUpdateDesignerViewModel() 
            : base (null, null, null, null, new TextTranslator(), null, null, null, true)
		{
            // Replaces the collection built by the base constructor; the Modules setter raises a
            // change notification for the new instance.
            Modules = new Caliburn.Micro.BindableCollection<ModuleViewModel>();

            Modules.Add(new ModuleViewModel() { Date = "1/2/2015", MachineVersion = "1.1", ModuleID = 1, PackageVersion = "1.2" });
            Modules.Add(new ModuleViewModel() { Date = "1/2/2015", MachineVersion = "1.1", ModuleID = 1, PackageVersion = "1.2" });
            Modules.Add(new ModuleViewModel() { Date = "1/2/2015", MachineVersion = "1.1", ModuleID = 1, PackageVersion = "1.2" });
            Modules.Add(new ModuleViewModel() { Date = "1/2/2015", MachineVersion = "1.1", ModuleID = 1, PackageVersion = "1.2" });
            Modules.Add(new ModuleViewModel() { Date = "1/2/2015", MachineVersion = "1.1", ModuleID = 1, PackageVersion = "1.2" });
            Modules.Add(new ModuleViewModel() { Date = "1/2/2015", MachineVersion = "1.1", ModuleID = 1, PackageVersion = "1.2" });		
		}
	}
}
