/*
 * Loads per-user settings and shared resource files, then serves machine configs, test scripts,
 * SAP barcode definitions, translation paths and documents from the directories those settings
 * select. The constructor calls Load, which reads AppSettings.xml from the user path and picks
 * either the stored resources directory or the default one under the local files root. It then
 * derives the AppResources.xml path and the SAP subdirectory from that choice. Every
 * machine-config and SAP lookup reads its files from disk again on each call and does not cache
 * them. Loaded configs and SAP options have their display names filled in through translators
 * before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Schema;
using System.Xml.Serialization;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Encryption;
using Gardanix.Galileo.Library.FileSystem;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Xml;

namespace Gardanix.Galileo.WPF
{
    /// <summary>
    /// Holds the current Settings and Resources objects plus directory paths derived from them;
    /// Load recomputes the resources, resources-file and SAP paths, so any change to the resources
    /// directory must go through ChangeResourcesPath or Load.
    /// </summary>
    public class ApplicationResourcesManager : IApplicationResourcesManager
    {
        /// <summary>
        /// Replaced by the deserialized AppSettings.xml on each Load; Save writes it back.
        /// </summary>
        private Settings _settings;
        private Resources _resources;
        private string _localFilesRootPath;
        /// <summary>
        /// Either the directory stored in settings or _defaultResourcesDirectory; it is the root
        /// scanned for machine-config subdirectories.
        /// </summary>
        private string _resourcesDirectory;
        private string _defaultResourcesDirectory;
        private string _settingsFile;
        private string _resourcesFile;
        /// <summary>
        /// Always the "SAP" subdirectory of _resourcesDirectory, holding the SAPFields_*.xml files
        /// and their translations.
        /// </summary>
        private string _sapDirectory;
        private string _tempPath;
        private string _localUserPath;
        /// <summary>
        /// Passed to every MachineConfigTranslator created while loading configs.
        /// </summary>
        private bool _translationsReadonly;

        private XmlFileSerializer _xmlFileSerializer = new XmlFileSerializer();

        /// <summary>
        /// The settings file always lives under localUserPath, while resources default to
        /// "Resources" under localFilesRootPath; for example a root of C:\App gives
        /// C:\App\Resources. All fields are assigned before Load because Load reads _settingsFile
        /// and _defaultResourcesDirectory.
        /// </summary>
        public ApplicationResourcesManager(string localFilesRootPath, string tempDirectory, string localUserPath, bool translationsReadonly)
        {
            _resources = new Resources();
            _settings = new Settings();
            _localFilesRootPath = localFilesRootPath;
            _defaultResourcesDirectory = Path.Combine(_localFilesRootPath, "Resources");
            _settingsFile = Path.Combine(localUserPath, "AppSettings.xml");
            _tempPath = tempDirectory;
            _localUserPath = localUserPath;
            _translationsReadonly = translationsReadonly;

            Load();
        }

        /// <summary>
        /// Gets a list of cultures defined in the resource file(s).
        /// </summary>
        public List<CultureInfo> Locales
        {
            // new CultureInfo throws for a locale name it does not recognise, so one bad entry in
            // the resources file makes this getter fail; a null Locales list gives an empty
            // result.
            get
            {
                return (_resources.Locales ?? Enumerable.Empty<string>())
                    .Select((l) => new CultureInfo(l)).ToList();
            }
        }

        /// <summary>
        /// Gets the path to the directory containing parameters for decoding barcodes.
        /// </summary>
        public string BarcodeResourcesPath
        {
            get { return _sapDirectory; }
        }

        /// <summary>
        /// Gets the root path of the local files.
        /// </summary>
        public string LocalFilesRootPath
        {
            get { return _localFilesRootPath; }
        }

        /// <summary>
        /// Gets the path to the directory in which resource files are stored.
        /// </summary>
        public string ResourcesPath
        {
            get { return _resourcesDirectory; }
        }

        public string DefaultResourcesPath
        {
            get { return _defaultResourcesDirectory; }
        }

        public string TempPath
        {
            get { return _tempPath; }
        }

        public int SelectedLocationID
        {
            get { return _settings.SelectedLocationID; }
            set { _settings.SelectedLocationID = value; }
        }

        public CultureInfo SelectedLocale
        {
            // Builds a CultureInfo from the stored string on each read, so callers get a new
            // instance every time.
            get { return new CultureInfo(_settings.SelectedLocale); }
            // Only the two-letter language is kept, so setting de-DE stores "de" and reading it
            // back gives the neutral "de" culture; null stores "en".
            set { _settings.SelectedLocale = value == null ? "en" : value.TwoLetterISOLanguageName; }
        }

        /// <summary>
        /// A failure to create the settings directory is ignored, but an error from WriteXml still
        /// reaches the caller.
        /// </summary>
        public void Save()
        {
            var fsUtility = new FileSystemUtility();
            try
            {
                fsUtility.EnsureDirectory(Path.GetDirectoryName(_settingsFile));
            }
            catch { }

            _xmlFileSerializer.WriteXml(_settingsFile, _settings);
        }
        
        /// <summary>
        /// Called from the constructor and again after a path change. Any exception ends the load
        /// silently. A failure while reading settings keeps the earlier directory paths, which are
        /// null on the first call from the constructor. A failure while reading AppResources.xml
        /// keeps the earlier Resources object.
        /// </summary>
        public void Load()
        {
            var fsUtility = new FileSystemUtility();
            try
            {
                fsUtility.EnsureDirectory(Path.GetDirectoryName(_settingsFile));
                _settings = _xmlFileSerializer.ReadXml(_settingsFile, _settings);
                // A blank stored directory means the default one is used; both branches derive the
                // resources file and the SAP directory in the same way.
                if (!string.IsNullOrWhiteSpace(_settings.ResourcesDirectory))
                {
                    _resourcesDirectory = _settings.ResourcesDirectory;
                    _resourcesFile = Path.Combine(_resourcesDirectory, "AppResources.xml");
                    _sapDirectory = Path.Combine(_resourcesDirectory, "SAP");
                }
                else
                {
                    _resourcesDirectory = _defaultResourcesDirectory;
                    _resourcesFile = Path.Combine(_resourcesDirectory, "AppResources.xml");
                    _sapDirectory = Path.Combine(_resourcesDirectory, "SAP");
                }
                // The debug log is moved to follow the resources directory before the resources
                // file is read.
                DebugMessage.UpdateLogLocation(_resourcesDirectory);
                fsUtility.EnsureDirectory(Path.GetDirectoryName(_resourcesFile));
                _resources = _xmlFileSerializer.ReadXml(_resourcesFile, _resources);
            }
            catch { }
        }

        /// <summary>
        /// The comparison with the default directory is exact string equality, so the same folder
        /// written with a trailing separator is stored as a custom path. Saving null instead makes
        /// Load fall back to the default. Save must run before Load, because Load rereads the
        /// settings from disk and would otherwise lose the change.
        /// </summary>
        public void ChangeResourcesPath(string newResourcesPath)
        {
            if (newResourcesPath == _defaultResourcesDirectory)
            {
                _settings.ResourcesDirectory = null;
            }
            else
            {
                _settings.ResourcesDirectory = newResourcesPath;
            }
            DebugMessage.UpdateLogLocation(newResourcesPath);
            Save();
            Load();
        }
        
        /// <summary>
        /// Normalises the model first, so "M-Speedgleam 7" is matched as "SG7". Exactly one config
        /// must match both model and product ID; zero matches or duplicates give false and a null
        /// config. The log prints the ID in hex, so 6699 appears as 1A2B.
        /// </summary>
        public bool TryLoadMachineConfig(string model, ushort productID, out MachineConfig config)
        {
            model = GetCorrectModelName(model);
            var matches = FindAllMachineConfigs()
                .Where((c) => c.GetModelValueOrDefault() == model && c.GetProductIDValueOrDefault() == productID)
                .ToList();

            if (matches.Count != 1)
            {
                config = null;
                return false;
            }

            config = matches.FirstOrDefault();
            DebugMessage.Log(DebugMessageType.Info, $"Machine Config found for Model: {model}, and Product ID: {productID.ToString("X")}");
            return config != null;
        }

        /// <summary>
        /// Matches on product ID alone, ignoring the model, and only logs when nothing matches.
        /// </summary>
        public bool FindMatchingMachineConfig(ushort productID)
        {
            var matches = FindAllMachineConfigs()
                .Where((c) => c.GetProductIDValueOrDefault() == productID)
                .ToList();

            if (matches.Count > 0) { return true; }
            DebugMessage.Log(DebugMessageType.Info, $"No Machine Configs match the Product ID: {productID.ToString("X")}");
            return false;
        }

        /// <summary>
        /// Reads every MachineConfig.xml again on each call, with no caching. A single bad file is
        /// skipped and the remaining directories are still scanned.
        /// </summary>
        public List<MachineConfig> FindAllMachineConfigs()
        {
            List<MachineConfig> configs = new List<MachineConfig>();
            try
            {
                // Only the immediate subdirectories of the resources directory are scanned. A
                // directory without MachineConfig.xml is skipped quietly. If the resources
                // directory itself cannot be listed, the outer catch returns an empty list.
                foreach (string directory in Directory.GetDirectories(_resourcesDirectory))
                {
                    try
                    {
                        MachineConfig config;
                        if (TryLoadMachineConfig(directory, out config))
                        {
                            configs.Add(config);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {

            }

            return configs;
        }

        /// <summary>
        /// Returns every config whose model and product ID pair appears in the given config's
        /// Family or ExtendedFamily lists. The given config is included only if it lists itself.
        /// </summary>
        public List<MachineConfig> FindRelatedMachineConfigs(MachineConfig config)
        {
            return FindAllMachineConfigs().Where(
                c => config.Family.Any(f => c.GetModelValueOrDefault() == f.ModelNumber && c.GetProductIDValueOrDefault() == f.ProductIDNumber) ||
                     config.ExtendedFamily.Any(f => c.GetModelValueOrDefault() == f.ModelNumber && c.GetProductIDValueOrDefault() == f.ProductIDNumber))
                .ToList();
        }

        public List<MachineConfig> FindRelatedMachineConfigs(ushort productID)
        {
            // Unlike the first overload, this compares the product ID only.
            return FindAllMachineConfigs().Where(c => productID == c.GetProductIDValueOrDefault()).ToList();
        }

        /// <summary>
        /// Like FindAllMachineConfigs, this catches errors per directory, but each bad file is
        /// reported and the rest are still checked. Directory.GetDirectories itself is not guarded.
        /// </summary>
        public MachineConfigValidityCheckResult CheckAllMachineConfigValidity()
        {
            MachineConfigValidityCheckResult result = new MachineConfigValidityCheckResult();

            List<MachineConfig> configs = new List<MachineConfig>();

            // A directory whose MachineConfig.xml fails to load adds one error naming that file
            // and is left out of all later checks.
            foreach (string directory in Directory.GetDirectories(_resourcesDirectory))
            {
                try
                {
                    MachineConfig config;
                    if (TryLoadMachineConfig(directory, out config))
                    {
                        configs.Add(config);
                    }
                }
                catch (Exception exception)
                {
                    var machineConfigPath = Path.Combine(directory, "MachineConfig.xml");
                    result.Errors.Add($"Error loading config from {machineConfigPath}: {exception.Message}");
                }
            }

            // A product ID of 0 is treated as undetermined; such configs, and configs with a blank
            // model, are reported here and excluded from the duplicate check below.
            foreach (var config in configs.Where(c => c.GetProductIDValueOrDefault() == 0))
            {
                result.Errors.Add($"Could not determine Product ID from config {config.Name}.");
            }

            foreach (var config in configs.Where(c => string.IsNullOrWhiteSpace(c.GetModelValueOrDefault())))
            {
                result.Errors.Add($"Could not determine Model from config {config.Name}.");
            }

            // Groups by a "model-productID" key using the decimal ID, for example "SG5-4660". Any
            // group with more than one member is reported once, with the ID shown in hex, such as
            // "2 configs found for SG5 (1234)".
            foreach (var matchingConfigs in configs.Where(c => c.GetProductIDValueOrDefault() > 0 && !string.IsNullOrWhiteSpace(c.GetModelValueOrDefault()))
                .GroupBy(
                    (k) => $"{k.GetModelValueOrDefault()}-{k.GetProductIDValueOrDefault()}")
                .ToList()
                .Where(g => g.Count() > 1))
            {
                result.Errors.Add($"{matchingConfigs.Count()} configs found for {matchingConfigs.First().GetModelValueOrDefault()} ({matchingConfigs.First().GetProductIDValueOrDefault().ToString("X")}). There should be only one.");
            }
            // The iDrive and C3 profile lists get the same three checks. More than one default is
            // an error. A non-empty list with no default is an error, while an empty list is
            // accepted. Two profiles sharing a ProfileID are also an error.
            foreach (var config in configs.Where(c => c.IDriveConfigs.Count(i => i.IsDefault) > 1))
            {
                result.Errors.Add($"Multiple default iDrive profiles found in config file for {config.Name}.");
            }
            foreach (var config in configs.Where(c => c.IDriveConfigs.Any() && c.IDriveConfigs.Count(i => i.IsDefault) == 0))
            {
                result.Errors.Add($"No default iDrive profile found in config file for {config.Name}.");
            }
            foreach (var config in configs.Where(c => c.IDriveConfigs.GroupBy(i => i.ProfileID)
                .Any(x => x.Count() > 1)))
            {
                result.Errors.Add($"Multiple iDrive profiles found with the same ProfileID in config file for {config.Name}.");
            }
            foreach (var config in configs.Where(c => c.C3Configs.Count(i => i.IsDefault) > 1))
            {
                result.Errors.Add($"Multiple default C3 profiles found in config file for {config.Name}.");
            }
            foreach (var config in configs.Where(c => c.C3Configs.Any() && c.C3Configs.Count(i => i.IsDefault) == 0))
            {
                result.Errors.Add($"No default C3 profile found in config file for {config.Name}.");
            }
            foreach (var config in configs.Where(c => c.C3Configs.GroupBy(i => i.ProfileID)
                .Any(x => x.Count() > 1)))
            {
                result.Errors.Add($"Multiple C3 profiles found with the same ProfileID in config file for {config.Name}.");
            }

            return result;
        }

        /// <summary>
        /// Returns false only when the directory has no MachineConfig.xml. Errors from
        /// deserialization or translation propagate, which is why both callers catch them per
        /// directory.
        /// </summary>
        private bool TryLoadMachineConfig(string directory, out MachineConfig configParameters)
        {
            configParameters = null;
            string machineConfigPath = Path.Combine(directory, "MachineConfig.xml");
            FileSystemUtility fsUtility = new FileSystemUtility();

            if (File.Exists(machineConfigPath))
            {
                MachineConfig config = new MachineConfig();
                config = _xmlFileSerializer.ReadXml(machineConfigPath, config);
                if (config.RoboteqConfigs != null
                    && config.RoboteqConfigs.Count > 0)
                {
                    foreach (RoboteqConfig roboteqConfig in config.RoboteqConfigs)
                    {
                        // Each Roboteq config gets SetChainFlags called once, right after
                        // deserialization and before the config is returned to any caller.
                        roboteqConfig.SetChainFlags();
                    }
                }
                configParameters = config;
                // The name is the text before the first dot of what GetTopLevelDirectoryName
                // returns, trimmed, so a name of "SG5.rev2" becomes "SG5".
                configParameters.Name = fsUtility.GetTopLevelDirectoryName(machineConfigPath).Split('.')[0].Trim();
                configParameters.FileDirectory = directory;
                // Name and FileDirectory are set before translation, so the translator, which
                // receives this config and this manager, already sees them.
                TranslateMachineConfig(config);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only top-level *.py files are read, each with its full text. An existing but empty
        /// directory returns false with an empty array, while a missing directory leaves tests
        /// null.
        /// </summary>
        public bool TryLoadTestScripts(MachineConfig config, ProductionApplication application, out TestFile[] tests)
        {
            tests = null;
            string testDirectory = GetScriptPath(config, application);

            if (Directory.Exists(testDirectory))
            {
                tests = Directory.EnumerateFiles(testDirectory, "*.py")
                    .Select(filename => new TestFile(filename, File.ReadAllText(filename)))
                    .ToArray();

                return tests.Any();
            }

            return false;
        }

        /// <summary>
        /// Appends ".py" when missing and avoids existing files by trying numbered names. For
        /// example, if "check.py" exists the next candidates are "check_0.py", "check_1.py" and so
        /// on. The file is created empty, and the full path is returned.
        /// </summary>
        public string CreateScriptFile(MachineConfig config, ProductionApplication application, string fileName)
        {
            string testDirectory = GetScriptPath(config, application);
            if (!Directory.Exists(testDirectory))
            {
                Directory.CreateDirectory(testDirectory);
            }

            if (!fileName.EndsWith(".py"))
            {
                fileName = (fileName + ".py");
            }

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            fileName = (Path.Combine(testDirectory, fileName));
            for (int i = 0; i < 100; i++)
            {
                if (!File.Exists(fileName))
                {
                    break;
                }
                fileName = Path.Combine(testDirectory, baseName + "_" + i + ".py");
            }

            File.WriteAllText(fileName, "");
            return fileName;
        }

        /// <summary>
        /// EOL scripts live in "tests"; every other application value uses "qctests".
        /// </summary>
        public string GetScriptPath(MachineConfig config, ProductionApplication application)
        {
            if (application == ProductionApplication.EOL)
            {
                return Path.Combine(config.FileDirectory, "tests");
            }
            else
            {
                return Path.Combine(config.FileDirectory, "qctests");
            }
        }

        /// <summary>
        /// Uses the "tests" folder regardless of application and creates the translations directory
        /// as a side effect, so fr-FR resolves to tests\translations\fr.xml.
        /// </summary>
        public string GetScriptTranslationPath(MachineConfig config, CultureInfo culture)
        {
            return Path.Combine(new FileSystemUtility().EnsureDirectory(Path.Combine(config.FileDirectory, "tests", "translations"))
                , culture.TwoLetterISOLanguageName + ".xml");
        }

        public string GetConfigTranslationPath(MachineConfig config, CultureInfo culture)
        {
            return Path.Combine(new FileSystemUtility().EnsureDirectory(Path.Combine(config.FileDirectory, "translations"))
                , culture.TwoLetterISOLanguageName + ".xml");
        }

        /// <summary>
        /// SAP translations are .txt files keyed by two-letter language, unlike the .xml files used
        /// for configs and scripts.
        /// </summary>
        public string GetSapTranslationPath(CultureInfo culture)
        {
            return Path.Combine(new FileSystemUtility().EnsureDirectory(Path.Combine(_sapDirectory, "translations"))
                , culture.TwoLetterISOLanguageName + ".txt");
        }

        /// <summary>
        /// The first two barcode characters select SAPFields_XX.xml; without that file the method
        /// returns false. A found file always yields true, even when nothing matched.
        /// </summary>
        public bool TryParseBarcode(string barcode, MachineConfig configParameters, out IEnumerable<MachineBarcodeParameter> machineParamConfig)
        {
            machineParamConfig = null;
            SAPBarcodeOptions sapOptions;
            if (TryLoadSAPOptions(barcode.SafeSubstring(0, 2), out sapOptions))
            {
                var results = new List<MachineBarcodeParameter>();
                foreach (var attribute in configParameters.Attributes)
                {
                    // For each SAP field listed in the attribute's SAPCodes, the field is cut from
                    // the barcode by start position and size, then trimmed. Only fields whose text
                    // equals a defined value code are kept. For example, a field at 10 with size 3
                    // reading "RD " becomes "RD" and is kept if "RD" is a listed value.
                    var sapAttributesWithValueFromBarcode = sapOptions.SAPAttributes
                        .Where(p => attribute.SAPCodes.Contains(p.SAPFieldCode))
                        .Select((sapAttribute) =>
                        {
                            var barcodeString = barcode.SafeSubstring((Int32)sapAttribute.Startposition, (Int32)sapAttribute.Fieldsize).Trim();
                            var sapValue = sapAttribute.Values.FirstOrDefault(v => v.SAPValueCode == barcodeString);
                            return new { sapAttribute, sapValue, barcodeString };
                        })
                        .Where(c => c.sapValue != null)
                        .ToList();

                    foreach (var feature in attribute.Features)
                    {
                        //if all of the features codes match the features found in the barcode, we select it
                        if (feature.Codes.All(featureCode => sapAttributesWithValueFromBarcode.Any(sapAttribute => featureCode == sapAttribute.barcodeString)))
                        {
                            // Every kept SAP field is recorded against the first matching feature.
                            // A feature with no codes matches trivially, because All over an empty
                            // list is true.
                            foreach (var sapAttribute in sapAttributesWithValueFromBarcode)
                            {
                                results.Add(new MachineBarcodeParameter()
                                {
                                    MachineAttribute = attribute,
                                    SAPAttribute = sapAttribute.sapAttribute,
                                    SAPValue = sapAttribute.sapValue,
                                    Feature = feature,
                                    BarcodeString = sapAttribute.barcodeString
                                });
                            }
                            // Only the first matching feature per attribute is used; later
                            // features are not checked.
                            break;
                        }
                    }
                }
                machineParamConfig = results;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns every SAP field's trimmed text without checking it against defined values. A
        /// field code that appears twice keeps the later slice, and rawValues is non-null even when
        /// false is returned.
        /// </summary>
        public bool TryParseBarcode(string barcode, out Dictionary<string, string> rawValues)
        {
            rawValues = new Dictionary<string, string>();
            SAPBarcodeOptions sapOptions;

            if (TryLoadSAPOptions(barcode.SafeSubstring(0, 2), out sapOptions))
            {
                foreach (var sapAttribute in sapOptions.SAPAttributes)
                {
                    var barcodeString = barcode.SafeSubstring((Int32)sapAttribute.Startposition, (Int32)sapAttribute.Fieldsize).Trim();
                    rawValues[sapAttribute.SAPFieldCode] = barcodeString;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A version such as "A1" maps to SAPFields_A1.xml in the SAP directory. A missing file
        /// returns false with an empty options object, but a read error propagates to the caller.
        /// </summary>
        public bool TryLoadSAPOptions(string version, out SAPBarcodeOptions options)
        {
            options = new SAPBarcodeOptions();
            string path = Path.Combine(_sapDirectory, string.Format("SAPFields_{0}.xml", version));
            if (!File.Exists(path))
            {
                return false;
            }
            options = _xmlFileSerializer.ReadXml(path, options);
            TranslateSAPFile(options);
            return true;
        }

        public List<SAPBarcodeOptions> GetAllSAPOptions()
        {
            var optionsList = new List<SAPBarcodeOptions>();
            // A file that fails to read or translate is skipped, but a missing SAP directory makes
            // GetFiles throw to the caller.
            foreach (var file in Directory.GetFiles(_sapDirectory, "SAPFields_*.xml"))
            {
                try
                {
                    var options = _xmlFileSerializer.ReadXml(file, new SAPBarcodeOptions());
                    TranslateSAPFile(options);
                    optionsList.Add(options);
                }
                catch { }
            }
            return optionsList;
        }

        /// <summary>
        /// Removes only subdirectories of the temp path, recursively; files directly in it stay,
        /// and any directory that cannot be deleted is skipped.
        /// </summary>
        public void CleanupTempDirectory()
        {
            if (Directory.Exists(TempPath))
            {
                foreach (var directory in (Directory.GetDirectories(TempPath)))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch
                    { }
                }
            }
        }

        public bool IsBlankModel(string model)
        {
            // A null model counts as empty, so it is neither blank nor new; the prefix check is
            // case-sensitive.
            return (model ?? "").StartsWith("Blank");
        }

        public bool IsNewModel(string model)
        {
            return (model ?? "").StartsWith("New");
        }

        public bool IsNewOrBlankModel(string model)
        {
            return IsNewModel(model) || IsBlankModel(model);
        }

        /// <summary>
        /// The S16H and S16L variants are handled as alternatives by else-if, and the prefixes are
        /// stripped in the order M-, Blank, New before the fixed aliases are compared. For example
        /// "M-Speedgleam 5" becomes "Speedgleam 5" and then "SG5". "B5-B7 New Install" matches
        /// case-insensitively and becomes "New B5". Anything else is returned trimmed.
        /// </summary>
        public string GetCorrectModelName(string modelString)
        {
            if (modelString == null)
            {
                return string.Empty;
            }

            if (modelString.Contains("S16H"))
            {
                modelString = modelString.Replace("S16H", "S16");
            }
            else if (modelString.Contains("S16L"))
            {
                modelString = modelString.Replace("S16L", "S16");
            }
            if (modelString.StartsWith("M-"))
            {
                modelString = modelString.Replace("M-", string.Empty);
            }
            if (modelString.StartsWith("Blank"))
            {
                modelString = modelString.Replace("Blank", string.Empty);
            }
            if (modelString.StartsWith("New"))
            {
                modelString = modelString.Replace("New", string.Empty);
            }
            if (modelString.Trim().Equals("B5-B7 New Install", StringComparison.InvariantCultureIgnoreCase))
            {
                return "New B5";
            }
            if (modelString.Trim().Equals("Speedgleam 5", StringComparison.InvariantCultureIgnoreCase))
            {
                return "SG5";
            }
            if (modelString.Trim().Equals("Speedgleam 7", StringComparison.InvariantCultureIgnoreCase))
            {
                return "SG7";
            }

            return modelString.Trim();
        }

        public bool CheckConfigPassword(MachineConfig config, string password)
        {
            // A config without a stored password never accepts any entry.
            if (config == null || string.IsNullOrWhiteSpace(config.ParameterPassword))
            {
                return false;
            }

            //this is based on the premise that the user will already be authenticated on the app level, 
            // so we just need something that protects them from tampering with their own files.
            var aes = new AES();
            // The stored value is Base64 text, and Convert.FromBase64String throws FormatException
            // when it is malformed. The decrypted bytes are compared with the entered password as
            // ASCII, padded with zero bytes to 256, matching the layout GetPasswordForConfigFile
            // produces.
            var encryptedBytes = Convert.FromBase64String(config.ParameterPassword);
            var key = System.Text.Encoding.ASCII.GetBytes("CONFIG_PASSWORD_KEY_PLACEHOLDER");
            var decryptedBytes = aes.Decrypt(encryptedBytes, key);

            return decryptedBytes.ElementsEqual(System.Text.Encoding.ASCII.GetBytes(password).Pad((byte)0, 256).ToArray());
        }

        /// <summary>
        /// Produces the stored form CheckConfigPassword expects. The ASCII text is padded with zero
        /// bytes to 256, encrypted with the same fixed key and encoded as Base64.
        /// </summary>
        private string GetPasswordForConfigFile(string plaintext)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(plaintext).Pad((byte)0, 256).ToArray();
            AES aes = new AES();
            byte[] key = System.Text.Encoding.ASCII.GetBytes("CONFIG_PASSWORD_KEY_PLACEHOLDER");
            var encryptedBytes = aes.Encrypt(bytes, key);
            return Convert.ToBase64String(encryptedBytes);
        }

        private void TranslateMachineConfig(MachineConfig config)
        {
            // One translator serves the whole config, and the display fields it sets are what the
            // rest of the application shows in place of the raw names.
            var translator = new MachineConfigTranslator(config, this, _translationsReadonly);
            if (config.Devices != null)
            {
                foreach (var device in config.Devices)
                {
                    device.DisplayName = translator.GetTranslation(device.Name);
                    if (device.Dashboard != null)
                    {
                        if (device.Dashboard.Elements != null)
                        {
                            foreach (var element in device.Dashboard.Elements)
                            {
                                element.DisplayName = translator.GetTranslation(element.Name);
                                if (element.ElementEnum != null)
                                {
                                    foreach (var enumer in element.ElementEnum)
                                    {
                                        enumer.DisplayValue = translator.GetTranslation(enumer.Value);
                                    }
                                }
                            }
                        }
                        if (device.Dashboard.Faults != null)
                        {
                            foreach (var fault in device.Dashboard.Faults)
                            {
                                fault.DisplayValue = translator.GetTranslation(fault.Value);
                            }
                        }
                        // Device controls and their parameters are visited inside the dashboard
                        // null check, so a device with no dashboard keeps its control display
                        // names unset.
                        if (device.Controls != null)
                        {
                            foreach (var command in device.Controls)
                            {
                                command.DisplayName = translator.GetTranslation(command.Name);
                                if (command.Parameters != null)
                                {
                                    foreach (var controlParam in command.Parameters)
                                    {
                                        controlParam.DisplayName = translator.GetTranslation(controlParam.Name);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Parameters, their values and attributes get display names keyed by their own Name,
            // independently of devices.
            if (config.Parameters != null)
            {
                foreach (var parameter in config.Parameters)
                {
                    parameter.DisplayName = translator.GetTranslation(parameter.Name);
                    if (parameter.Values != null)
                    {
                        foreach (var value in parameter.Values)
                        {
                            value.DisplayName = translator.GetTranslation(value.Name);
                        }
                    }
                }
            }
            if (config.Attributes != null)
            {
                foreach (var attribute in config.Attributes)
                {
                    attribute.DisplayName = translator.GetTranslation(attribute.Name);
                }
            }

        }

        private void TranslateSAPFile(SAPBarcodeOptions options)
        {
            var translator = new SAPConfigTranslator(this);
            if (options.SAPAttributes != null)
            {
                foreach (var sapAttribute in options.SAPAttributes)
                {
                    // Each display name starts as the raw name and is replaced only by a non-blank
                    // translation. Value translations are looked up by field code and value code
                    // together.
                    sapAttribute.DisplayName = sapAttribute.Name;
                    var translation = translator.GetAttributeTranslation(sapAttribute.SAPFieldCode);
                    if (!string.IsNullOrWhiteSpace(translation))
                    {
                        sapAttribute.DisplayName = translation;
                    }
                    if (sapAttribute.Values != null)
                    {
                        foreach (var sapValue in sapAttribute.Values)
                        {
                            sapValue.DisplayName = sapValue.Name;
                            var valueTranslation = translator.GetValueTranslation(sapAttribute.SAPFieldCode, sapValue.SAPValueCode);
                            if (!string.IsNullOrWhiteSpace(valueTranslation))
                            {
                                sapValue.DisplayName = valueTranslation;
                            }
                        }
                    }
                }
            }
        }

        public bool OpenUserManual(string application)
        {
            // Opens the application document named "User Manual" for the selected locale, if one
            // is listed.
            return OpenDocument(application, "User Manual");
        }

        public bool HasUserManual(string application)
        {
            return TryGetApplicationDocumentPath(application, "User Manual", out string path);
        }

        public bool OpenReleaseNotes(MachineConfig machine)
        {
            return OpenDocument(machine, "Release Notes");
        }

        public bool HasReleaseNotes(MachineConfig machine)
        {
            return TryGetMachineDocumentPath(machine, "Release Notes", out string path);
        }

        /// <summary>
        /// Blank arguments return false before any lookup. Errors from Process.Start are swallowed
        /// and reported as false, so true means only that the start call did not throw.
        /// </summary>
        public bool OpenDocument(string application, string fileName)
        {
            if (string.IsNullOrWhiteSpace(application) || string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            string path;
            if (TryGetApplicationDocumentPath(application, fileName, out path))
            {
                try
                {
                    System.Diagnostics.Process.Start(path);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike OpenDocument, this does not reject blank arguments; a blank name simply finds no
        /// listed file.
        /// </summary>
        public bool HasDocument(string application, string fileName)
        {
            return TryGetApplicationDocumentPath(application, fileName, out string path);
        }

        private bool OpenDocument(MachineConfig machine, string fileName)
        {
            if (machine == null || string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            string path;
            if (TryGetMachineDocumentPath(machine, fileName, out path))
            {
                try
                {
                    System.Diagnostics.Process.Start(path);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        private bool TryGetApplicationDocumentPath(string application, string fileName, out string path)
        {
            path = string.Empty;
            // The locale must equal the stored two-letter code exactly, so a file listed as
            // "de-DE" is never found while the setting is "de". The resources directory is the
            // only search path.
            var match = _resources.Documents.Applications.Where((a) => a.Name == application)
                .SelectMany(a => a.Files)
                .FirstOrDefault(f => f.Name == fileName && f.Locale == _settings.SelectedLocale);
            if (match != null)
            {
                return new FileSystemUtility().TryGetDocumentPath(match.Path, new List<string>() { _resourcesDirectory }, out path);
            }
            return false;
        }

        private bool TryGetMachineDocumentPath(MachineConfig config, string fileName, out string path)
        {
            path = string.Empty;
            if (config == null)
            {
                return false;
            }
            // Machine documents are matched the same way, by name and the exact stored locale
            // string.
            var match = config.Documents.Files.FirstOrDefault(f => f.Name == fileName && f.Locale == _settings.SelectedLocale);

            List<string> searchPaths = new List<string>();
            // The search paths are listed in this order. The ResourceFilesLocalPath app setting is
            // added first, when it is set and differs from the local root. The local files root
            // follows, then each root path declared by the config.
            string resourcePath = ConfigurationManager.AppSettings["ResourceFilesLocalPath"];
            if (!string.IsNullOrWhiteSpace(resourcePath) && !string.Equals(resourcePath, _localFilesRootPath))
            {
                searchPaths.Add(resourcePath);
            }
            searchPaths.Add(_localFilesRootPath);
            searchPaths.AddRange(config.Documents.RootPaths.Select((p) => p.Path));
            // A missing match returns false without calling TryGetDocumentPath; path stays empty
            // in that case.
            return match != null && new FileSystemUtility().TryGetDocumentPath(match.Path, searchPaths, out path);
        }

    }
}
