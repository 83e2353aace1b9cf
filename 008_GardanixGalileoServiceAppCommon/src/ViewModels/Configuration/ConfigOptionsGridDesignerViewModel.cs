/*
 * Fills the options grid with thirteen fixed sample tiles, built without a resources manager, and
 * then turns details on for each of them. Only the first sample carries overlay text, a name and a
 * value; the rest set just an image path. Because the ImagePath setter checks that the file
 * exists, samples whose image file is absent show no image instead of failing.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ConfigOptionsGridDesignerViewModel : ConfigOptionsGridViewModel
    {
        public ConfigOptionsGridDesignerViewModel()
            : base(null)
        {
            // No resources manager is given to the base, so the tiles are assigned here directly
            // rather than loaded from a barcode.
            this.ConfigOptions = new Caliburn.Micro.BindableCollection<ConfigOptionViewModel>(new List<ConfigOptionViewModel>()
            {
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-battery.png", OverlayText = "140C20", OptionName = "Battery", OptionValue = "(Sealed/MF AGM 140AH C20)" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-charge-onboard.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-cleaningtech-es.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-downpressure.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-autofill.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-power-battery.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-powertype-gas.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-presweep.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-quietmode.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-rearcamera.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-sbdustcontrol.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-sbtype-scrub.png" },
                new ConfigOptionViewModel() { ImagePath = @"C:\ProgramData\Gardanix\Capture\Resources\SAP\feature-severe.png" }
            });

            // Set per tile rather than through ShowOptionDetails, which leaves that grid-level
            // flag at false; each change also re-evaluates the tile's CrossOutIsVisible.
            foreach (var option in ConfigOptions)
            {
                option.OptionDetailsIsVisible = true;
            }
        }
    }
}
