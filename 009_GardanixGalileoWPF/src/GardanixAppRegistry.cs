/*
 * Registers the application's services with StructureMap and works out the directories they
 * receive. The local resource path comes from the ResourceFilesLocalPath app setting or defaults
 * to Gardanix\Capture under common application data, and is then made absolute. The per-user and
 * temp folders are passed to the services alongside it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using StructureMap;
using StructureMap.Configuration.DSL;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.WPF.App;

namespace Gardanix.Galileo.WPF
{
    public class GardanixAppRegistry : Registry
    {
        public GardanixAppRegistry(bool translationsReadonly)
        {
            string localPath = "";

            try
            {
                // A missing setting gives null, which the blank check below treats like an empty
                // value.
                localPath = ConfigurationManager.AppSettings["ResourceFilesLocalPath"];

                if (string.IsNullOrWhiteSpace(localPath))
                    localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Gardanix\Capture");

                if(!Path.IsPathRooted(localPath))
                    localPath = Path.Combine(Process.GetCurrentProcess().StartInfo.WorkingDirectory, localPath);

                // Any failure here, including an invalid path rejected by GetFullPath, falls back
                // to the common application data folder.
                localPath = Path.GetFullPath(localPath);
            }
            catch
            {
                //This is io exception. The user does not have permissions  to localPath
                localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Gardanix\Capture");
            }

            string localUserPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Gardanix\Capture");
            string tempDirectory = Path.Combine(Path.GetTempPath(), "Gardanix");

            // One shared USBConnectionManager, so the bootstrapper's exit disconnect acts on the
            // same connection.
            For<USBConnectionManager>().Singleton().Use<USBConnectionManager>();
            For<IApplicationSession>().Singleton().Use<ApplicationSession>();
            // Constructor arguments are matched by parameter name, so renaming a parameter in
            // ApplicationResourcesManager breaks this registration.
            For<IApplicationResourcesManager>().Singleton().Use<ApplicationResourcesManager>()
                .Ctor<string>("localFilesRootPath").Is(localPath)
                .Ctor<string>("tempDirectory").Is(tempDirectory)
                .Ctor<string>("localUserPath").Is(localUserPath)
                .Ctor<bool>("translationsReadonly").Is(translationsReadonly);

            // Not a singleton: each request builds a new handler, and all of them share the same
            // temp directory.
            For<FirmwarePackageHandler>().Use<FirmwarePackageHandler>().Ctor<string>("tempDirectory").Is(tempDirectory);
            For<IDialogService>().Singleton().Use<DialogService>();
            For<ITextTranslator>().Singleton().Use<TextTranslator>();
            For<ISavedCommandService>().Singleton().Use<SavedCommandService>();
        }
    }
}
