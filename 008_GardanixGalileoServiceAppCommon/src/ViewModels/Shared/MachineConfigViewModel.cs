/*
 * Wraps an optional MachineConfig for display. The model and product ID are read through the
 * config on each access and fall back to an empty string and 0 when no config was given. Name is
 * copied once at construction and can then be changed, with notification.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    public class MachineConfigViewModel : PropertyChangedBase
    {
    
        private MachineConfig _config;
        public MachineConfig MachineConfig
        { 
            get
            {
                return _config;
            }
        }
    
        private string _Name;
    

        public string MachineModel
        {
            get
            {
                if (MachineConfig != null)
                    return MachineConfig.GetModelValueOrDefault();
                else
                    return "";
            }
        }

        public ushort ProductID
        {
            get
            {
                if(MachineConfig != null)
                    return MachineConfig.GetProductIDValueOrDefault();

                return 0;
            }
        }

        public string HexProductID
        {
            get
            {
                // Formats as uppercase hex with no prefix or padding. For example, 4660 gives
                // "1234", and a missing config gives "0".
                return ProductID.ToString("X");
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }

        public MachineConfigViewModel(MachineConfig config)
        {
            // A null config leaves both MachineConfig and Name null, so the derived properties
            // return their fallbacks.
            if(config != null)
            {
                _config = config;
                Name = config.Name;
            }
        }
    }
}
