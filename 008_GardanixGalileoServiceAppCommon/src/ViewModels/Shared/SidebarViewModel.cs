/*
 * Exposes the connected machine's serial number for the sidebar, reading it from the connection
 * manager's system info on each access. It returns an empty string while no machine is connected.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using Gardanix.Galileo.Library.Application;
using static Gardanix.Galileo.Library.Extensions;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    public class SidebarViewModel : PropertyChangedBase
    {
        private USBConnectionManager _connectionManager;

        public string MachineSerialNumber
        {
            get
            {
                // The connection check comes first, so SystemAPI is read only while a connection
                // is reported.
                if (!_connectionManager.IsConnected)
                    return "";

                return _connectionManager.SystemAPI.SystemInfo.MachineSerialNumber;
            }
        }
       
        public SidebarViewModel(USBConnectionManager connectionManager)
        {
            this._connectionManager = connectionManager;
        }
    }
}
