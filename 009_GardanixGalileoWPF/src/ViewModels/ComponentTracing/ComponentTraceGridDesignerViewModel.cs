/*
 * Design-time data for the component trace grid: sixteen rows that cycle through four component
 * names, all with the same serial number and a mix of read-only flags.
 */
namespace Gardanix.Galileo.WPF.ViewModels.ComponentTracing
{
    using System.Collections.Generic;
    using Caliburn.Micro;

    public class ComponentTraceGridDesignerViewModel : ComponentTraceGridViewModel
    {
        public ComponentTraceGridDesignerViewModel()
        {
            // Assigning through the base Items setter raises the change notification. Each row's
            // Readonly from its initializer runs after its constructor, so the row shows the
            // viewer or the editor to match that flag.
            this.Items = new BindableCollection<ComponentTraceItemViewModel>(new List<ComponentTraceItemViewModel>
            {
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123", Readonly = true, ComponentName = "LCD Screen" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "Vacuum Hose" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "E-Stop Button" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = false, ComponentName = "Battery Cable" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = false, ComponentName = "LCD Screen" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = false, ComponentName = "Vacuum Hose" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = false, ComponentName = "E-Stop Button" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "Battery Cable" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "LCD Screen" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "Vacuum Hose" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "E-Stop Button" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "Battery Cable" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "LCD Screen" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "Vacuum Hose" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "E-Stop Button" },
                new ComponentTraceItemViewModel { ComponentSerialNumber = "123123123" , Readonly = true, ComponentName = "Battery Cable" }
            });

            // The grid's flag is already false, so this assignment changes nothing and does not
            // cascade. The rows keep their individual Readonly values, which lets the designer
            // show read-only and editable rows side by side.
            this.Readonly = false;
        }
    }
}
