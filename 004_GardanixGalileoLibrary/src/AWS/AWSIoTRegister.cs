using System;
using System.Linq;
using System.Configuration;
using System.Threading.Tasks;
using Amazon.IoT;
using Amazon.IoT.Model;
using System.IO;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.Library.AWS
{
    /// <summary>
    /// Registers a thing with AWS IoT using a provisioning template. Every failure is caught,
    /// logged at Info level and kept in ExceptionValue rather than thrown. Callers must check
    /// ExceptionValue, because later failures overwrite it and nothing clears it.
    /// </summary>
    public class AWSIoTRegister
    {
        #region Private Member
        private AmazonIoTConfig _config;
        private RegisterThingRequest _requestToRegister;
        private RegisterThingResponse _responseAfterRegister;
        private AmazonIoTClient _iotClient;
        private string _key;
        private string _value;
        private string _provisiontemplate;
        private static Amazon.RegionEndpoint _regionendpoint;
        private string _exceptionvalue;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor will take care all the initialization part.Initializes the following with following values: 
        /// _key == null 
        /// _value == null 
        /// _exceptionvalue == null 
        /// _provisiontemplate == null 
        /// _config == new AmazonIoTConfig(); 
        /// _requestToRegister == new RegisterThingRequest(); 
        /// _responseAfterRegister == new RegisterThingResponse(); 
        /// _regionendpoint == Amazon.RegionEndpoint.GetBySystemName(AWSRegionJASONParse());
        /// _provisiontemplate == ConfigurationManager.AppSettings["AWSProvisionTemplate"];
        /// _iotClient == new AmazonIoTClient(_regionendpoint); 
        /// </summary>
        public AWSIoTRegister()
        {
            // Order matters here. The region file must be read before the client is built. The
            // template must be loaded before any registration.
            try
            {
                //Initialising class member 
                 _key = null;
                _value = null;
                _exceptionvalue = null;
                _provisiontemplate = null;
                _config = new AmazonIoTConfig();
                _requestToRegister = new RegisterThingRequest();
                _responseAfterRegister = new RegisterThingResponse();

                //Used AppSetting as well as JASON parsing to get the AWSProvisiontemplate.
                _regionendpoint = Amazon.RegionEndpoint.GetBySystemName(AWSRegionJASONParse());
                var provisiontemplatepath = ConfigurationManager.AppSettings["AWSProvisionTemplate"];
                // If the AWSProvisionTemplate setting is missing or empty, TemplateBody stays
                // unset and registration will then fail at the service.
                SetProvisionTemplate(provisiontemplatepath);

                // If any earlier step throws, this is skipped and _iotClient stays null. Every
                // later call on the client then fails into the catch.
                _iotClient = new AmazonIoTClient(_regionendpoint);
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
            }
        }


        #endregion

        #region Public Function - RegisterDevice
        /// <summary>
        /// Accepts a _requestToRegister reads it on runtime and return _responseAfterRegister.
        /// _requestToRegister will contain all the input parameters required for RegisterDevice.
        /// _responseAfterRegister will contain the information of the device registered. through this we get the certificate which further used to get the policy.
        /// </summary>
        /// _responseAfterRegister will contain the certificate arn and thing arn.

        public async Task RegisterDeviceAsync()
        {
            try
            {
                // Failures leave the previous response in place. Check ExceptionValue after
                // awaiting before reading the certificate or thing name.
                RegisterThingResponse RRESPONSE_DETAIL = await _iotClient.RegisterThingAsync(_requestToRegister);
                /* _requestToRegister contains all the input paramter to Register a device
                 * 
                 * _responseAfterRegister contains thingname, we can then fetch certificate for device and policy for device
                 */
                _responseAfterRegister = RRESPONSE_DETAIL;
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
            }
        }

        /// <summary>
        /// Private function to help in addition of parameter while registering.
        /// </summary>
        private void AWSRegisterParameters()
        {
            try
            {
                // Dictionary.Add throws when a key is added twice or the key is null. That
                // exception is swallowed, and the earlier value is kept.
                _requestToRegister.Parameters.Add(_key, _value);
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
            }
        }
        /// <summary>
        /// Deregisters a device and clears the data such as thing and certificate.
        /// </summary>
        /// <param name="thingName"></param>
        public void DeRegisterDevice(string thingName)
        {
            // Only the thing is deleted here. Certificates and policies are separate IoT resources
            // and are not touched by this call.
            try
            {
                //This shall delete the thing along with created certificate and policies
                _iotClient.DeleteThing(thingName);
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
            }
        }

        #endregion

        #region Public Function - SetParamter
        /// <summary>
        /// This shall set the requested parameter which are required to register a particular device
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="value"></param>
        public void SetParameters(string variable, string value)
        {
            _key = variable;
            _value = value;
            AWSRegisterParameters();
        }

        /// <summary>
        /// This could be used to get parameter value if registered.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>boolean</returns>
        public bool GetParametersValue(string value)
        {
            return _requestToRegister.Parameters.ContainsValue(value);
        }
        #endregion


        #region Public Function - Setting Provision Template
        /// <summary>
        /// Registers the provision template
        /// </summary>
        private void RegisterProvisionTemplate()
        {
            _requestToRegister.TemplateBody = _provisiontemplate;
        }

        /// <summary>
        /// This could be used to get parameter value if registered.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool GetParametersKey(string key)
        {
            return _requestToRegister.Parameters.ContainsKey(key);
        }

        /// <summary>
        /// Returns the current provision template path.
        /// </summary>
        /// <returns>string</returns>
        public string GetCurrentProvisionTemplate()
        {
            return _provisiontemplate;
        }

        #endregion

        #region Public Function - Device Certificate Trace

        /// <summary>
        /// Gets the PEM format of device certificate.
        /// </summary>
        /// <returns></returns>
        public string GetCertificatePEM()
        {
            // Before a successful registration this returns the value from an empty response,
            // normally null.
            return _responseAfterRegister.CertificatePem;
        }

        /// <summary>
        /// Gets the serial no of the device certificate.
        /// </summary>
        /// <returns></returns>
        public string GetCertificate()
        {
            // Returns the last segment of the certificate ARN, which is the certificate ID. On
            // failure it returns the error message instead, so a string result alone does not show
            // success.
            try
            {
                string certificate = _responseAfterRegister.ResourceArns["certificate"].Split('/').Last();
                DebugMessage.Log(DebugMessageType.Info, "Device Register Successfully.");
                return certificate;
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
                return _exceptionvalue;
            }
        }

        #endregion

        #region Public Function - Device Thing Trace

        /// <summary>
        /// Returns the device thing name (serial)
        /// </summary>
        /// <returns></returns>
        public string GetThing()
        {
            // The last segment of the thing ARN after '/' is the thing name. On failure the error
            // message is returned in its place.
            try
            {
                string thingName = _responseAfterRegister.ResourceArns["thing"].Split('/').Last();
                return thingName;
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
                return _exceptionvalue;
            }
        }

        #endregion

        #region Private Function - Setting Provision Template

        /// <summary>
        /// This will help to initialize provision template before registering a device
        /// </summary>
        /// <param name="jsonpath"></param>
        private void SetProvisionTemplate(string jsonpath)
        {
            try
            {
                if (!string.IsNullOrEmpty(jsonpath))
                {
                    // The setting may be a file path or a file URI. Uri.LocalPath turns either
                    // form into a local path. A relative path makes Uri throw.
                    using (StreamReader r = new StreamReader(new Uri(jsonpath).LocalPath))
                    {
                        _provisiontemplate = r.ReadToEnd();
                    }
                    RegisterProvisionTemplate();
                }
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
            }
        }
        #endregion

        #region Private Function - AWSRegionEndPoint
        /// <summary>
        /// This will return the region in bare text. Remove the quotes from the same.
        /// </summary>
        /// <returns></returns>
        private string AWSRegionJASONParse()
        {
            // The file content is returned exactly as read. Surrounding quotes or whitespace and
            // newlines are not stripped, so the file must hold the bare region system name.
            try
            {
                return File.ReadAllText(ConfigurationManager.AppSettings["AWSRegionPath"]);
            }
            catch (Exception ex)
            {
                _exceptionvalue = ex.Message;
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
                return _exceptionvalue;
            }
        }
        #endregion

        #region Public Setter And Getter
        public string ExceptionValue
        {
            get
            {
                return _exceptionvalue;
            }
            set
            {
                _exceptionvalue = value;
            }

        } 

        #endregion
    }
}
