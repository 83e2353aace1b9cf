/*
 * Drives the upload-hour exchange with a device through its IoT hub endpoints, and reports the
 * outcome through a complete callback rather than a return value. The plain path sends the
 * upload-hour command over the primary channels. The two switching paths first ask the device to
 * move to the other endpoint, then wait and read back two endpoint parameters. They check which
 * hub the device is connected to, and only then send the upload-hour command over the new
 * channels. isRequiredToSwitchEndpoint is cleared by a successful primary upload and exposed by
 * IsRequiredToSwitchEndpoint. Device parameters are read through the connection manager's
 * ConfigAPI.
 */
using System;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class UploadingHourSelectedEndpoint
    {
        #region -> Private Method

        /// <summary>
        /// The etype argument is not used; the call goes straight to the primary-channel upload,
        /// and complete receives its result.
        /// </summary>
        private async Task ProceedToGetUploadHour(EnvironmentType etype, Action<bool> complete)
        {
           
            await this.Upload(complete);
          
        }

        private async Task SwitchingFromPrimaryToSecondary(Action<bool> complete)
        {
            // The switch command goes out on the primary cloud-to-device channel, where the device
            // still is, and names prod_secondary as the target. Every failing step below ends in
            // complete(false), so each branch that is reached reports one result.
            await this.uploadHour.SwitchEndpointCommand(this.cloudToDevice_primary, UploadingHourSelectedEndpoint.prod_secondary, async delegate (AzureUploadHourStatus status)
            {
                if (status == AzureUploadHourStatus.Success)
                {
                    // Task.Delay takes 40000 ms, so the endpoint is read back 40 seconds after the
                    // switch succeeds. ContinueWith with an async lambda yields a task of a task,
                    // and Unwrap makes the await cover the whole read-and-upload chain, not just
                    // its start.
                    await Task.Delay(40000).ContinueWith(async t =>
                    {
                        await ReadParameterEndpoint(async delegate (bool s)
                        {
                            if (s)
                            {
                                // The endpoint name is read only after the endpoint parameter read
                                // has succeeded, so the two reads never overlap.
                                await ReadParameterEndpointName(async delegate (bool s1)
                                {
                                    if (s1)
                                    {
                                        VerifyConnectedEndpoint();
                                        // If the connected hub is not the secondary one, or either
                                        // parameter read fails, complete is called with false.
                                        if (connectedEndpoint == device.Secondary.IotHubEndpoint)
                                        {
                                            // Cloud modules are set up again for the stored
                                            // environmentType before the upload uses the secondary
                                            // channel pair.
                                            InitializeCloudModules(environmentType);
                                            // Success here leaves isRequiredToSwitchEndpoint as it
                                            // was, unlike the switch back to primary and the plain
                                            // upload.
                                            await this.uploadHour.SendUploadHourCommand(cloudToDevice_secondary, readDeviceToCloud_secondary, prod_secondary, delegate (AzureUploadHourStatus status1)
                                            {
                                                if (status1 == AzureUploadHourStatus.Success)
                                                {
                                                    complete(true);
                                                }
                                                else
                                                {
                                                    complete(false);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            complete(false);
                                        }
                                    }
                                    else
                                    {
                                        complete(false);
                                    }
                                });
                            }
                            else
                            {
                                complete(false);
                            }
                        });
                    }).Unwrap();
                }
                else
                {
                    complete(false);
                }
            });
        }

        private async Task SwitchingFromSecondaryToPrimary(Action<bool> complete)
        {
            // Mirrors the primary-to-secondary switch: the command goes out on the secondary
            // channel, where the device currently is, and targets prod_primary.
            await this.uploadHour.SwitchEndpointCommand(this.cloudToDevice_secondary, UploadingHourSelectedEndpoint.prod_primary, async delegate (AzureUploadHourStatus status)
            {
                if (status == AzureUploadHourStatus.Success)
                {
                    await Task.Delay(40000).ContinueWith(async t =>
                    {
                        await ReadParameterEndpoint(async delegate (bool s)
                        {
                            if (s)
                            {
                                await ReadParameterEndpointName(async delegate (bool s1)
                                {
                                    if (s1)
                                    {
                                        VerifyConnectedEndpoint();
                                        // connectedEndpoint is compared only after
                                        // VerifyConnectedEndpoint has run; any hub other than the
                                        // primary one ends in complete(false).
                                        if (connectedEndpoint == device.Primary.IotHubEndpoint)
                                        {
                                            InitializeCloudModules(environmentType);
                                            await this.uploadHour.SendUploadHourCommand(cloudToDevice_primary, readDeviceToCloud_primary, prod_primary, delegate (AzureUploadHourStatus status1)
                                            {
                                                if (status1 == AzureUploadHourStatus.Success)
                                                {

                                                    // The flag is cleared before complete runs, so a
                                                    // caller that checks IsRequiredToSwitchEndpoint from
                                                    // its callback already sees false.
                                                    isRequiredToSwitchEndpoint = false;
                                                    complete(true);

                                                }
                                                else
                                                {
                                                    complete(false);

                                                }
                                            });
                                        }
                                        else
                                        {
                                            complete(false);
                                        }
                                    }
                                    else
                                    {
                                        complete(false);
                                    }
                                });
                            }
                            else
                            {
                                complete(false);
                            }
                        });
                    }).Unwrap();
                }
                else
                {
                    complete(false);
                }
            });
        }

        private async Task Upload(Action<bool> complete)
        {
            DebugMessage.Log(DebugMessageType.Info, "Upload Command only.");
           
            // Uses only the primary channels, with no endpoint check first; a failed status leaves
            // isRequiredToSwitchEndpoint unchanged.
            await this.uploadHour.SendUploadHourCommand(cloudToDevice_primary, readDeviceToCloud_primary, prod_primary, delegate (AzureUploadHourStatus status1)
            {
                if (status1 == AzureUploadHourStatus.Success)
                {
                    isRequiredToSwitchEndpoint = false;
                    complete(true);
                }
                else
                {
                    complete(false);
                }



            });
          
        }


        /// <summary>
        /// Has the (bytes, status) shape that ReadParameters passes to its SetResponse callback.
        /// status is not checked, so the bytes are decoded from offset 0 as ASCII whatever it
        /// reports.
        /// </summary>
        private void ReadSerialParam(byte[] bytes, bool status)
        {
            this._serialNumber = bytes.GetAsciiString(0, bytes.Length);
            DebugMessage.Log(DebugMessageType.Info, "Board Serial Number:" + this._serialNumber);

        }

        /// <summary>
        /// Reads one device parameter by number and forwards the raw bytes and status to Response;
        /// the size the API reports is dropped. When the connection manager is not connected,
        /// nothing is read and Response is not called.
        /// </summary>
        private void ReadParameters(uint parameter, SetResponse Response)
        {
            if (_connectionManager.IsConnected)
            {
                _connectionManager.ConfigAPI.ReadData(parameter, delegate (bool status, byte size, byte[] bytes)
                {
                    Response.Invoke(bytes, status);
                });
            }
        }


        #endregion


        #region -> Public Set/Get

        public string ConnectedEndpointString { get; set; }

        /// <summary>
        /// Reports the flag that a successful primary upload, whether direct or after switching
        /// back, clears.
        /// </summary>
        public bool IsRequiredToSwitchEndpoint()
        {
            return isRequiredToSwitchEndpoint;
        }

        /// <summary>
        /// Returns whatever payload uploadHour currently builds.
        /// </summary>
        public string GetUploadHourPayloadString()
        {
            return uploadHour.GetPayload();
        }



        #endregion
    }
}
