/*
 * Removes this device's enrollments in each environment and clears its TPM status register, or
 * enrolls it with the provisioning service in one environment. Both paths reassign the shared
 * azure field through GetHub and identify the device by the stored registration id
 * _RegistrationIDResponse.
 */
using Caliburn.Micro;
using System;
using System.Linq;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.WPF.ViewModels;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        async Task RemoveAllActiveEnrollments()
        {
            // Environments are handled one after another, each awaited before the next, because
            // every pass overwrites the shared azure field.
            foreach (EnvironmentType envType in Enum.GetValues(typeof(EnvironmentType)))
            {
                await RemoveEnrollment(envType);
            }

            //clear tpm bit
            DebugMessage.Log(DebugMessageType.Info, "Clearing device TPM bit");
            // A new array is already zero-filled, so four zero bytes are written to the register.
            var zeroBytes = new byte[4];
            zeroBytes.Set(0, 0);
            WriteParameter(_tpmRegisterStatus, 1, zeroBytes, ReadSuccess);
        }

        /// <summary>
        /// Only the last environment passed here stays selected in azure afterwards.
        /// </summary>
        async Task RemoveEnrollment(EnvironmentType environment)
        {
            //connect to azure
            azure = GetHub(environment);

            //get device id from device
            string registrationId = await ReadDeviceId();

            await azure.DeleteIndividualEnrollment(registrationId);
            await azure.DeleteIndividualIoTEnrollment();
        }

        /// <summary>
        /// The registration id the board gave in its enrollment file.
        /// </summary>
        Task<string> ReadDeviceId() => Task.FromResult(_RegistrationIDResponse);

        void DPSEnrollment(EnvironmentType etype)
        {
            // Without an active registration this returns before contacting Azure.
            if (!_registrationInProgress)
            {
                return;
            }

            //connect to azure
            azure = GetHub(etype);

            //checking the device status from Azure's end if that associated to another hub
            azure.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse).GetAwaiter().GetResult();

            // Only a NotFound status leads to provisioning. Any other status, or provisioning that
            // ends in something other than Success, falls through to the failure report.
            if (azure.Status == AzureProvisioningStatus.NotFound)
            {
                DebugMessage.Log(DebugMessageType.Info, $"Start Registering Device to {etype.ToString()}");
                // This blocks the calling thread until provisioning finishes.
                azure.StartProvisioning().GetAwaiter().GetResult();

                if (azure.Status == AzureProvisioningStatus.Success)
                    return;
            }

            DebugMessage.Log(DebugMessageType.Info, azure.EnrollmentErrorMessage);
            ShowFailureProvisioning(_failureReasonsFixes.EnrollmentFailure, true);
        }
    }
}
