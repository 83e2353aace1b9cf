/*
 * Declares the read/write permission enum and the contract an application supplies: name strings,
 * feature switches, AccessLevel rules for advanced parameters and for the iDrive, C3 and Roboteq
 * profiles, and the list of main-menu items.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.ServiceApp.Common.Providers
{
    public enum AccessPermission
    {
        Read,
        Write
    }

	public interface IApplicationOptionsProvider
	{
        string ApplicationName { get; }

		string DisplayName { get; }

		bool ForceNewBoardWizard { get; }

		bool HasUnrestrictedParameterAccess { get; }

		bool CanDisconnect { get; }

		bool CanSelectFirmwareFile { get; }

		bool CanSelectBinaryFile { get; }

		bool CanSelectAlternatePackageFile { get; }

		List<AccessLevel> AdvancedParameterAccess { get; }

		AccessLevel IDriveProfileAccess { get; }

        AccessLevel C3ProfileAccess { get; }

        AccessLevel RoboteqProfileAccess { get; }

		bool IsOnlyforCE { get; }

		bool IsRequiredX509Validation { get; }
		
		List<MainMenuItem> MainMenuItems { get; }

	}
}
