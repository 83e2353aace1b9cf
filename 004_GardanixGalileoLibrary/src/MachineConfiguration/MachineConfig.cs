/*
 * Models the machine configuration document that XmlSerializer reads and writes, with scalar
 * settings as attributes and devices, parameters, family lists, modules and controller configs as
 * arrays. Identity lookups go through the parameter list, where fixed parameter numbers select
 * model, serial number, product ID and brand. Typed getters then read each one's actual or default
 * value. GetRelationshipOf builds on those getters to rank another machine against this config and
 * its two family lists. Profile storage tags are kept as hex text and exposed as numbers with
 * built-in defaults. X6Item extends Item with a value range written as XML elements.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text;
using Gardanix.Galileo.Library.Firmware;
using Timer = System.Timers.Timer;
using System.Xml.Serialization;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    public class X6Item : Item
    {
        private int _minimumValue;
        private int _maximumValue;
        /// <summary>
        /// Seeds the inherited fields with an empty command, index 1, multiplier 1, and -1 for both
        /// Value and ReadValue, and starts the range at 0 to 0.
        /// </summary>
        private X6Item()
        {
            Command = "";
            Index = 1;
            Multiplier = 1;
            Value = -1;
            ReadValue = -1;
            _minimumValue = 0;
            _maximumValue = 0;
        }

        /// <summary>
        /// Written as a child element rather than an attribute, as is MaximumValue.
        /// </summary>
        [XmlElement]
        public int MinimumValue
        {
            get
            {
                return _minimumValue;
            }
            set
            {
                _minimumValue = value;
            }
        }

        [XmlElement]
        public int MaximumValue
        {
            get
            {
                return _maximumValue;
            }
            set
            {
                _maximumValue = value;
            }
        }

    }

    /// <summary>
    /// Root of the configuration document, serialized under the element name ConfigParameters.
    /// </summary>
    [Serializable]
    [XmlRoot("ConfigParameters")]
    public class MachineConfig
    {
        /// <summary>
        /// Numbers returned by the two tag properties when their hex tag attribute is blank.
        /// </summary>
        public const ushort DEFAULT_IDRIVE_PROFILE_HEX_TAG = 1314;
        public const ushort DEFAULT_C3_PROFILE_HEX_TAG = 8049;

        /// <summary>
        /// Sets defaults that deserialization overwrites when the matching attribute is present:
        /// master module 1, reset timeout 25 and API delay 40000. It also creates empty lists so
        /// that lookups such as GetRelationshipOf and TryGetModelParameter can run on a config
        /// built in code.
        /// </summary>
        public MachineConfig()
        {
            MasterModuleID = 1;
            MasterModuleResetTimeout = 25;
            CustomSystemAPIDelay = 40000;
            Parameters = new List<Parameter>();
            Devices = new List<Device>();
            Attributes = new List<MachineAttribute>();
            Family = new List<FamilyMember>();
            ExtendedFamily = new List<FamilyMember>();
            Modules = new List<Module>();
            TraceableComponents = new List<TraceableComponent>();
            Documents = new Documents();
            IDriveConfigs = new List<IDriveConfig>();
            C3Configs = new List<C3Config>();
            RoboteqConfigs = new List<RoboteqConfig>();
        }

        [XmlAttribute]
        public string MachineImage { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public byte MasterModuleID { get; set; }

        [XmlAttribute]
        public bool RebootMassStorage { get; set; }

        [XmlAttribute]
        public string DebugLogMethod { get; set; }

        [XmlAttribute]
        public bool IDriveSoftwarePowerControl { get; set; }

        [XmlAttribute]
        public bool C3SoftwarePowerControl { get; set; }

        [XmlAttribute]
        public bool RoboteqSoftwarePowerControl { get; set; }

        [XmlAttribute]
        public string ClearModel { get; set; }

        [XmlAttribute]
        public string ClearProductID { get; set; }

        [XmlAttribute]
        public int CustomSystemAPIDelay { get; set; }

        [XmlArray]
        [XmlArrayItem(ElementName = "Attribute")]
        public List<MachineAttribute> Attributes { get; set; }

        [XmlArray]
        public List<Parameter> Parameters { get; set; }

        [XmlArray]
        public List<Device> Devices { get; set; }

        [XmlArray]
        public List<FamilyMember> Family { get; set; }

        [XmlArray]
        public List<FamilyMember> ExtendedFamily { get; set; }

        [XmlArray]
        public List<Module> Modules { get; set; }

        [XmlArray]
        public List<TraceableComponent> TraceableComponents { get; set; }

        [XmlElement]
        public Documents Documents { get; set; }

        [XmlArray]
        public List<FirmwarePackage> Firmware { get; set; }

        [XmlArray]
        public List<IDriveConfig> IDriveConfigs { get; set; }

        /// <summary>
        /// Returns the first config flagged IsDefault, or null when the list is null or none is
        /// flagged. It is not serialized and is recomputed on each read.
        /// </summary>
        [XmlIgnore]
        public IDriveConfig DefaultIDriveConfig
        {
            get
            {
                if (IDriveConfigs != null)
                {
                    return IDriveConfigs.FirstOrDefault(config => config.IsDefault);
                }
                return null;
            }
        }

        [XmlArray]
        public List<C3Config> C3Configs { get; set; }

        /// <summary>
        /// Applies the same rule as DefaultIDriveConfig to C3Configs.
        /// </summary>
        [XmlIgnore]
        public C3Config DefaultC3Config
        {
            get
            {
                if (C3Configs != null)
                {
                    return C3Configs.FirstOrDefault(config => config.IsDefault);
                }
                return null;
            }
        }

        [XmlArray]
        public List<RoboteqConfig> RoboteqConfigs { get; set; }

        /// <summary>
        /// Applies the same rule as DefaultIDriveConfig to RoboteqConfigs.
        /// </summary>
        [XmlIgnore]
        public RoboteqConfig DefaultRoboteqConfig
        {
            get
            {
                if (RoboteqConfigs != null)
                {
                    return RoboteqConfigs.FirstOrDefault(config => config.IsDefault);
                }
                return null;
            }
        }

        [XmlAttribute]
        public bool RequireUserKeyCycle { get; set; }

        [XmlAttribute]
        public bool ResetMasterModuleOnlyAfterConfigUpdate { get; set; }

        [XmlAttribute]
        public int MasterModuleResetTimeout { get; set; }

        [XmlElement]
        public string ParameterPassword { get; set; }

        /// <summary>
        /// Name and FileDirectory are not part of the XML, so they stay null after deserialization
        /// until set in code.
        /// </summary>
        [XmlIgnore]
        public string Name { get; set; }

        [XmlIgnore]
        public string FileDirectory { get; set; }

        /// <summary>
        /// Backing text for IDriveProfileStorageTag; a null, empty or whitespace value means the
        /// default constant is used.
        /// </summary>
        [XmlAttribute]
        public string IDriveProfileStorageHexTag { get; set; }

        /// <summary>
        /// Reads the attribute as base 16, so "ff" gives 255. Convert.ToUInt16 throws on non-hex
        /// text or on values above ffff.
        /// </summary>
        public ushort IDriveProfileStorageTag
        {
            get
            {
                if (string.IsNullOrWhiteSpace(IDriveProfileStorageHexTag))
                {
                    return DEFAULT_IDRIVE_PROFILE_HEX_TAG;
                }
                return Convert.ToUInt16(IDriveProfileStorageHexTag, 16);
            }
            // Writes lowercase hex without a prefix, so 255 becomes "ff". The byte conversion
            // round-trips, so the stored number equals value. Once this setter runs, the getter no
            // longer falls back to the default, even for 0, which is stored as "0".
            set
            {
                IDriveProfileStorageHexTag = string.Format("{0:x}", BitConverter.ToUInt16(BitConverter.GetBytes(value).ToArray(), 0));
            }
        }

        [XmlAttribute]
        public string C3ProfileStorageHexTag { get; set; }

        /// <summary>
        /// Uses the same scheme as IDriveProfileStorageTag, backed by C3ProfileStorageHexTag and
        /// its own default.
        /// </summary>
        public ushort C3ProfileStorageTag
        {
            get
            {
                if (string.IsNullOrWhiteSpace(C3ProfileStorageHexTag))
                {
                    return DEFAULT_C3_PROFILE_HEX_TAG;
                }
                return Convert.ToUInt16(C3ProfileStorageHexTag, 16);
            }
            set
            {
                C3ProfileStorageHexTag = string.Format("{0:x}", BitConverter.ToUInt16(BitConverter.GetBytes(value).ToArray(), 0));
            }
        }

        /// <summary>
        /// Checks from the closest relation to the loosest and returns the first hit. An exact
        /// match needs the configured model (parameter 1) to be non-null and equal to model, and
        /// productID to be nonzero and equal to the configured product ID (parameter 3). Failing
        /// that, Family and then ExtendedFamily are checked, each on both model and product ID.
        /// Example: with model "A" and product ID 5 configured, ("A", 5) gives ModelProductIDMatch
        /// even if it is also listed in Family. ("A", 0) skips the exact test and can only match a
        /// family entry.
        /// </summary>
        public MachineRelationship GetRelationshipOf(string model, ushort productID)
        {
            string configModel = GetModelValueOrDefault();
            ushort? configProductID = GetProductIDValueOrDefault();
            if (configModel != null && model != null && configModel == model && configProductID.HasValue && productID != 0)
            {
                if (configProductID == productID)
                {
                    return MachineRelationship.ModelProductIDMatch;
                }
            }

            // Unlike the exact test, a null model or a zero product ID is still compared here.
            if (Family.Any(f => f.ModelNumber == model && f.ProductIDNumber == productID))
            {
                return MachineRelationship.InFamily;
            }

            if (ExtendedFamily.Any(f => f.ModelNumber == model && f.ProductIDNumber == productID))
            {
                return MachineRelationship.InExtendedFamily;
            }

            return MachineRelationship.NotRelated;
        }

        /// <summary>
        /// Finds the first device with the given numeric ID, then that device's first command whose
        /// Name equals name. Returns null when Devices is null, no device matches or no command
        /// matches.
        /// </summary>
        public Command FindCommand(ushort deviceID, string name)
        {
            if (Devices != null)
            {
                Device device = Devices.FirstOrDefault(d => d.IDNumber == deviceID);
                if (device == null)
                {
                    return null;
                }
                return device.Controls.FirstOrDefault(c => c.Name == name);
            }
            return null;
        }

        /// <summary>
        /// These four lookups fix the identity parameter numbers: 1 model, 2 serial number, 3
        /// product ID and 4 brand. If several parameters share a number, the first one wins.
        /// </summary>
        public bool TryGetModelParameter(out Parameter parameter)
        {
            parameter = Parameters.FirstOrDefault(p => p.ParameterNumber == 1u);
            return parameter != null;
        }

        public bool TryGetSerialNumberParameter(out Parameter parameter)
        {
            parameter = Parameters.FirstOrDefault(p => p.ParameterNumber == 2u);
            return parameter != null;
        }

        public bool TryGetProductIDParameter(out Parameter parameter)
        {
            parameter = Parameters.FirstOrDefault(p => p.ParameterNumber == 3u);
            return parameter != null;
        }

        public bool TryGetBrandParameter(out Parameter parameter)
        {
            parameter = Parameters.FirstOrDefault(p => p.ParameterNumber == 4u);
            return parameter != null;
        }

        /// <summary>
        /// Uses the actual value and falls back to the parameter's default only when the actual
        /// value is null. The result is kept only if it is already a string. Returns null when no
        /// model parameter exists.
        /// </summary>
        public string GetModelValueOrDefault()
        {
            Parameter parameter;
            if (TryGetModelParameter(out parameter))
            {
                return ValueOrDefault<string>(parameter.ActualValue ?? parameter.GetDefaultValue());
            }
            return null;
        }

        public string GetSerialNumberValueOrDefault()
        {
            Parameter parameter;
            if (TryGetSerialNumberParameter(out parameter))
            {
                return ValueOrDefault<string>(parameter.ActualValue ?? parameter.GetDefaultValue());
            }
            return null;
        }

        /// <summary>
        /// Returns 0 both when no product ID parameter exists and when its value is not a boxed
        /// ushort. For example, a stored int 5 fails the type test and yields 0.
        /// </summary>
        public ushort GetProductIDValueOrDefault()
        {
            Parameter parameter;
            if (TryGetProductIDParameter(out parameter))
            {
                return ValueOrDefault<ushort>(parameter.ActualValue ?? parameter.GetDefaultValue());
            }
            return 0;
        }

        public string GetBrandValueOrDefault()
        {
            Parameter parameter;
            if (TryGetBrandParameter(out parameter))
            {
                return ValueOrDefault<string>(parameter.ActualValue ?? parameter.GetDefaultValue());
            }
            return null;
        }

        /// <summary>
        /// Accepts value only when it already is a T, with no conversion, so a string "5" requested
        /// as ushort gives 0 and null gives default(T).
        /// </summary>
        private T ValueOrDefault<T>(object value)
        {
            if (value == null)
            {
                return default(T);
            }
            if (value is T)
            {
                return (T)value;
            }
            return default(T);
        }
    }
}
