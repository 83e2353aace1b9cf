/*
 * Supplies the LE edition's fixed settings through IApplicationOptionsProvider. These include the
 * application name, the main menu entries, the access levels for parameters and profiles, and
 * feature flags that are all false apart from ForceNewBoardWizard. The constructor only stores the
 * translator and sets up Lazy factories. Each access object or list is built on its first read,
 * and later reads return that same instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.ServiceApp.Common.Providers;

namespace Gardanix.Galileo.Service.LE
{
    public class ApplicationOptionsProvider : IApplicationOptionsProvider
    {
        /// <summary>
        /// Two entries: Read paired with MaxAccessLevel 6, and Write paired with MaxAccessLevel 5.
        /// </summary>
        private Lazy<List<AccessLevel>> _advancedParameterAccess;
        private ITextTranslator _translator;
        public ApplicationOptionsProvider(ITextTranslator translator)
        {
            _translator = translator;
            _advancedParameterAccess =
                new Lazy<List<AccessLevel>>(() => new List<AccessLevel>(new[]
                {
                    new AccessLevel
                    {
                        MaxAccessLevel = 6,
                        Permission = AccessPermission.Read
                    },
                    new AccessLevel
                    {
                        MaxAccessLevel = 5,
                        Permission = AccessPermission.Write
                    }
                }));

            // The iDrive, C3 and Roboteq profiles get equal settings (Write, MaxAccessLevel 10),
            // but each Lazy builds its own AccessLevel object, so they are never the same
            // instance.
            _idriveAccess = new Lazy<AccessLevel>(() => new AccessLevel
            {
                MaxAccessLevel = 10,
                Permission = AccessPermission.Write
            });

            _c3Access = new Lazy<AccessLevel>(() => new AccessLevel
            {
                MaxAccessLevel = 10,
                Permission = AccessPermission.Write
            });

            _roboteqAccess = new Lazy<AccessLevel>(() => new AccessLevel
            {
                MaxAccessLevel = 10,
                Permission = AccessPermission.Write
            });
        }

        /// <summary>
        /// Marked virtual, like MainMenuItems and AdvancedParameterAccess, so a subclass can
        /// override it.
        /// </summary>
        public virtual bool ForceNewBoardWizard => true;

        /// <summary>
        /// Unlike the Lazy-backed members, this builds a new list on every read: Configuration,
        /// IDrive, Roboteq, Firmware and Battery, with labels from the translator.
        /// </summary>
        public virtual List<MainMenuItem> MainMenuItems =>
             this.MainMenu(_translator).Configuration(true).IDrive().Roboteq().Firmware(true).Battery().ToList(); 

        public virtual List<AccessLevel> AdvancedParameterAccess => _advancedParameterAccess.Value;

        public string ApplicationName => "Service Diagnostics ROVR LE";
        /// <summary>
        /// Computed on every read. It joins ApplicationName, a space and the FileVersion of the
        /// file the executing assembly was loaded from.
        /// </summary>
        public string DisplayName => $"{ApplicationName} {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}";

        public bool HasUnrestrictedParameterAccess => false;
        public bool CanDisconnect => false;
        public bool CanSelectFirmwareFile => false;
        public bool CanSelectBinaryFile => false;
        public bool CanSelectAlternatePackageFile => false;

        private Lazy<AccessLevel> _idriveAccess;
        public AccessLevel IDriveProfileAccess => _idriveAccess.Value;

        private Lazy<AccessLevel> _c3Access;
        public AccessLevel C3ProfileAccess => _c3Access.Value;

        private Lazy<AccessLevel> _roboteqAccess;
        public AccessLevel RoboteqProfileAccess => _roboteqAccess.Value;
        public bool IsOnlyforCE => false;
        public bool IsRequiredX509Validation => false;
    }
}
