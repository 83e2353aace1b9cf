/*
 * Holds the details of one module: its ID, online flag, hardware and software version parts,
 * dates, serial number and a table of its devices. Name turns the numeric ID into a display name.
 * The version properties join the stored parts into a decimal hardware version and a dotted
 * software version string. For the software version they choose between an older two-part byte
 * format and a newer four-part format with a label.
 */
using System;
using System.Collections.Generic;

namespace Gardanix.Galileo.API.System
{
    public class Module
    {
        /// <summary>
        /// Devices is assigned only here, so it is never null and every caller adds to the same
        /// dictionary.
        /// </summary>
        public Module()
        {
            Devices = new Dictionary<ushort, Device>();
        }

        public bool IsOnline { get; set; }
        public bool IsNewFwFormat { get; set; }
        public byte ModuleID { get; set; }

        public byte SoftwareMajorVersion { get; set; }
        public int SoftwareMajorNewVersion { get; set; }
        public int SoftwareMinorNewVersion { get; set; }
        public byte SoftwareMinorVersion { get; set; }
        public int SoftwarePatchVersion { get; set; }
        public int SoftwareBuildVersion { get; set; }
        public string SoftwareLabelVersion { get; set; }
        public byte HardwareMajorVersion { get; set; }
        public byte HardwareMinorVersion { get; set; }

        public DateTime BuildDate { get; set; }
        public DateTime MiscDate { get; set; }

        public string SerialNumber { get; set; }

        public string Description { get; set; }

        public byte OtherMajorVersion { get; set; }

        public byte OtherMinorVersion { get; set; }

        /// <summary>
        /// Fixed table from ID to display name; any unlisted ID returns "None". Some names repeat:
        /// IDs 4 and 11 both give "ECH2O", 3 and 18 both give "LCD Interface", and 128 to 146 give
        /// cells 01 to 19.
        /// </summary>
        public string Name
        {
            get
            {
                switch (ModuleID)
                {
                    case 1:
                        return "User Interface";
                    case 2:
                        return "Premium Interface";
                    case 3:
                        return "LCD Interface";
                    case 4:
                        return "ECH2O";
                    case 5:
                        return "Scrub Controller";
                    case 6:
                        return "Side Scrub";
                    case 7:
                        return "Side Sweep";
                    case 8:
                        return "Sweep Controller";
                    case 9:
                        return "Deltaq Charger";
                    case 10:
                        return "SPE Charger";
                    case 11:
                        return "ECH2O";
                    case 12:
                        return "Water Pickup";
                    case 13:
                        return "Battery Watering";
                    case 14:
                        return "DC ECH2O";
                    case 15:
                        return "Main Sweep";
                    case 16:
                        return "Propel";
                    case 17:
                        return "Pre Sweep";
                    case 18:
                        return "LCD Interface";
                    case 26:
                        return "iDrive Module";
                    case 38:
                        return "C3 Module";
                    case 45:
                        return "Lion Pack BMS";
                    case 128:
                        return "Lion Pack Cell 01";
                    case 129:
                        return "Lion Pack Cell 02";
                    case 130:
                        return "Lion Pack Cell 03";
                    case 131:
                        return "Lion Pack Cell 04";
                    case 132:
                        return "Lion Pack Cell 05";
                    case 133:
                        return "Lion Pack Cell 06";
                    case 134:
                        return "Lion Pack Cell 07";
                    case 135:
                        return "Lion Pack Cell 08";
                    case 136:
                        return "Lion Pack Cell 09";
                    case 137:
                        return "Lion Pack Cell 10";
                    case 138:
                        return "Lion Pack Cell 11";
                    case 139:
                        return "Lion Pack Cell 12";
                    case 140:
                        return "Lion Pack Cell 13";
                    case 141:
                        return "Lion Pack Cell 14";
                    case 142:
                        return "Lion Pack Cell 15";
                    case 143:
                        return "Lion Pack Cell 16";
                    case 144:
                        return "Lion Pack Cell 17";
                    case 145:
                        return "Lion Pack Cell 18";
                    case 146:
                        return "Lion Pack Cell 19";
                    case 153:
                        return "Unknown Charger";
                    case 160:
                        return "Beacon";
                    case 161:
                        return "Inventus";
                    case 162:
                        return "Roboteq";
                    case 163:
                        return "FPGA 2100";
                    case 164:
                        return "FPGA 4300";
                    case 165:
                        return "FPGA 6900";
                    case 166:
                        return "FPGA 9400";
                    case 167:
                        return "B3CM";
                    default:
                        return "None";
                }
            }
        }

        public decimal HardwareVersion
        {
            // The minor part counts hundredths: major 2 and minor 5 give 2.05.
            get { return HardwareMajorVersion + (HardwareMinorVersion * 0.01M); }
        }

        public string SoftwareVersion
        {
            get
            {
                if (SoftwareMajorVersion != 0xFF && SoftwareMinorVersion != 0xFF)
                {
                    return $"{SoftwareMajorVersion}.{SoftwareMinorVersion:D2}.0.0";
                }

                return $"{SoftwareMajorNewVersion}.{SoftwareMinorNewVersion}.{SoftwarePatchVersion}.{SoftwareBuildVersion}{SoftwareLabelVersion}";

            }
        }

        public string SoftwareVersionWithoutLabel
        {
            get
            {
                if (SoftwareVersion.Contains("-"))
                {
                    return SoftwareVersion.Remove(SoftwareVersion.IndexOf("-"));
                }

                return SoftwareVersion;
            }
        }
        
        /// <summary>
        /// Keyed by a 16-bit number, the same type as Device.DeviceID.
        /// </summary>
        public Dictionary<ushort, Device> Devices { get; private set; }
    }
}
