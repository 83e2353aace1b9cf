/*
 * Contract for the component that owns the tool's resources: the available locales and the current
 * selection, the resource, default, barcode and temp paths, and machine configs looked up by model
 * and product ID. It also covers test scripts, barcode parsing, translation file paths, user
 * documents and release notes.
 */
using System.Collections.Generic;
using System.Globalization;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.Library.Application
{
    public interface IApplicationResourcesManager
    {
        List<CultureInfo>   Locales { get; }                
        int                 SelectedLocationID { get;  set; }
        CultureInfo         SelectedLocale { get;  set; }
        string              BarcodeResourcesPath { get; }
        string              ResourcesPath { get; }
        string              DefaultResourcesPath { get; }
        string              TempPath { get; }

        void CleanupTempDirectory();
        void Save();
        void Load();
        /// <summary>
        /// Switches the root that ResourcesPath reports; later lookups of configs, scripts and
        /// translations depend on it.
        /// </summary>
        void ChangeResourcesPath(string newResourcesPath);
        bool IsBlankModel(string model);
        bool IsNewModel(string model);
        bool IsNewOrBlankModel(string model);
        string GetCorrectModelName(string modelString);
        /// <summary>
        /// Try-pattern lookup that returns whether a config was found for this model and product
        /// ID; the config comes back through machineConfig.
        /// </summary>
        bool TryLoadMachineConfig(string model, ushort productID, out MachineConfig machineConfig);
        bool FindMatchingMachineConfig(ushort productID);
        List<MachineConfig> FindAllMachineConfigs();
        List<MachineConfig> FindRelatedMachineConfigs(MachineConfig config);
        List<MachineConfig> FindRelatedMachineConfigs(ushort productID);
        bool TryLoadTestScripts(MachineConfig config, ProductionApplication application, out TestFile[] tests);
        List<SAPBarcodeOptions> GetAllSAPOptions();
        /// <summary>
        /// The first overload yields raw key/value strings; the second resolves the barcode against
        /// a config into typed MachineBarcodeParameter items.
        /// </summary>
        bool TryParseBarcode(string barcode, out Dictionary<string, string> rawValues);
        bool TryParseBarcode(string barcode, MachineConfig configParameters, out IEnumerable<MachineBarcodeParameter> machineParamConfig);
        /// <summary>
        /// Its result's IsValid is true only when no error strings were collected.
        /// </summary>
        MachineConfigValidityCheckResult CheckAllMachineConfigValidity();
        string CreateScriptFile(MachineConfig config, ProductionApplication application, string fileName);
        string GetConfigTranslationPath(MachineConfig config, CultureInfo culture);
        string GetScriptTranslationPath(MachineConfig config, CultureInfo culture);
        string GetSapTranslationPath(CultureInfo culture);
        bool OpenUserManual(string application);
        bool HasUserManual(string application);
        bool OpenDocument(string application, string filename);
        bool HasDocument(string application, string filename);
        bool OpenReleaseNotes(MachineConfig machine);
        bool HasReleaseNotes(MachineConfig machine);
        bool CheckConfigPassword(MachineConfig config, string password);
    }
}
