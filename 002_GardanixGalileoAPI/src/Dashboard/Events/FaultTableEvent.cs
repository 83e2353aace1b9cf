/*
 * Event carrying a list of fault codes paired with their devices. Each entry's Text resolves its
 * code to a display value from the device's dashboard.
 */
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.API.Dashboard.Events
{
    public class FaultTablePollDataReceivedEvent
    {
        public List<FaultTablePollData> Faults { get; private set; }

        public FaultTablePollDataReceivedEvent()
        {
            Faults = new List<FaultTablePollData>();
        }
    }

    public class FaultTablePollData
    {
        public Device Device { get; set; }
        public ushort FaultCode { get; set; }
        public string Text
        {
            get
            {
                if (Device != null && Device.Dashboard != null)
                {
                    // Matches on IDInt; a match with a blank display value is treated as no match.
                    Fault fault = Device.Dashboard.Faults.FirstOrDefault(f => f.IDInt == FaultCode);

                    if (fault != null && !string.IsNullOrWhiteSpace(fault.DisplayValue))
                    {
                        return fault.DisplayValue;
                    }
                }

                // Unresolved codes fall back to lowercase hex, e.g. code 26 gives 0x1a.
                return string.Format("Unhandled FaultTracker Message: 0x{0:x}", FaultCode);
            }
        }
    }
}
