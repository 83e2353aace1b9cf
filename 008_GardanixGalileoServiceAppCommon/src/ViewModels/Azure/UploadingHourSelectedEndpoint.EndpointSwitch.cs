/*
 * Decides whether uploading an hour needs an IoT Hub endpoint switch first, builds the prompt text
 * for that case and drives the switch. CheckCurrentEndpoint classifies the endpoint name read from
 * the machine, then either completes with false or reads the endpoint parameter.
 * SwitchConnectedEndpointAndWaitForResponse sends the upload-hour command through the primary hub,
 * but only when the machine is on the primary endpoint. SwitchConnectedHubEndpoint follows a
 * successful status with a delayed re-read. The methods share isRequiredToSwitchEndpoint, which a
 * success clears, and each reports through a bool callback.
 */
using System;
using Gardanix.Galileo.Azure.Library;
using System.Threading.Tasks;
using Gardanix.Galileo.WPF.ViewModels;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class UploadingHourSelectedEndpoint : GalileoViewModel
    {
        private const string m_PrimaryIotHubEndpoint = "PrimaryIotHubEndpoint";
        private const string m_SecondaryIotHubEndpoint = "SecondaryIotHubEndpoint";
        private const string m_PrimaryIotHubEndpoint_HB = "prod_primary";  // Production Hub
        private const string m_SecondaryIotHubEndpoint_HB = "prod_secondary";  // Production Hub
        private const string devMode_PrimaryIotHubEndpoint = "primary";
        private const string devMode_SecondaryIotHubEndpoint = "secondary";

        private const string defaultEnvironmentType = "PROD";
        private const string Success = "Success";
        private const string Failure = "Failure";
        /// <summary>
        /// CheckCurrentEndpoint fills {0} with connectedEndpoint, e.g. "Uploading Hour requires
        /// Switching to SecondaryIotHubEndpoint Endpoint first".
        /// </summary>
        private const string TitleDescription = "\nUploading Hour requires Switching to {0} Endpoint first";
        private const string SubtitleDescription = "Please select YES to switch endpoints and upload hours";
        private const string successDescription = "\n\nDevice result : {0}\n\nDevice name : {1}\n\n{2}";
        private const string failureDescription = "Failed to upload hour to the cloud, please try again later";
        private string uploadHourDescription;
        private string uploadHourSubDescription;

        public void CheckCurrentEndpoint(Action<bool> complete)
        {
            // Only an endpoint name (last read from the machine) of "PrimaryIotHubEndpoint" or
            // prod_primary counts as primary; any other value, including null, is treated as secondary.
            connectedEndpoint = connectedEndpointName == m_PrimaryIotHubEndpoint ||
                                connectedEndpointName == prod_primary ? m_PrimaryIotHubEndpoint : m_SecondaryIotHubEndpoint;

            // Both prompt texts are set to empty strings whenever no switch is required.
            uploadHourDescription = isRequiredToSwitchEndpoint ? string.Format(TitleDescription, connectedEndpoint) : string.Empty;
            uploadHourSubDescription = isRequiredToSwitchEndpoint ? SubtitleDescription : string.Empty;

            // Here complete(false) means no switch is needed; otherwise the result comes from the
            // callback passed to ReadParameterEndpointName.
            if (!isRequiredToSwitchEndpoint)
                complete(false);
            else
                ReadParameterEndpointName(complete);
        }

        public async Task SwitchConnectedEndpointAndWaitForResponse(Action<bool> complete)
        {            
            VerifyConnectedEndpoint();

            // The name checked here is whatever VerifyConnectedEndpoint leaves in
            // connectedEndpointName, so the command is sent only while that name is a primary one.
            if (connectedEndpointName == m_PrimaryIotHubEndpoint ||
                connectedEndpointName == prod_primary)
                    InitializeCloudModules(environmentType);
            else
            {
                complete(false);
                return;
            }

            await uploadHour.SendUploadHourCommand(cloudToDevice_primary, readDeviceToCloud_primary, prod_primary,
            status1 =>
            {
                // Only Success clears the switch flag; any other status reports false and leaves
                // the flag set, so CheckCurrentEndpoint still builds the prompt next time.
                if (status1 == AzureUploadHourStatus.Success)
                {
                    isRequiredToSwitchEndpoint = false;
                    complete(true);
                }
                else
                    complete(false);
            });
        }

        public async void SwitchConnectedHubEndpoint(Action<bool> complete, AzureUploadHourStatus status)
        {
            if (status == AzureUploadHourStatus.Success)
            {
                // Wait for 40 Seconds to complete the process of switching the endpoint
                await Task.Delay(40000).ContinueWith(t => ReadParameterEndpoint(newEndpoint =>
                {
                    // The flag is cleared whatever newEndpoint is, and that bool is passed
                    // straight to complete.
                    isRequiredToSwitchEndpoint = false;
                    complete(newEndpoint);
                }));
            }
            else
                complete(false);
        }
    }
}
