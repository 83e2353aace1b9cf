using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Gardanix.Galileo.Library.Debugging;

//For Triggering Test Pass Result from the Device, we need to check whether the Board has been used in Production/Staging line before
//if our board used to be in production/staging, but new serial number assigned, and new ICC-ID will be generated. 
//Jasper Team doesn't enable the function to unregister a device automatically when device fail, so we need to check 
//whether the SIM(ICC-ID) is already linked to other devices.
//If the SIM is linked to other devices (check "Status" of Jasper Platform Console), we will deactivate the ICCID by calling DeactivateSim
//(Also, use Device Information View of Jasper to check deployed time of the device)
//And register new device SIM to Jasper Platform by calling ActivateSim, so General Purpose Module can be activated to be 
//used in the program.

namespace Gardanix.Galileo.Azure.Library.JasperATT
{
    /// <summary>
    /// One instance is bound to one device ID and one ICCID; Code and httpresponse hold only the
    /// latest call's outcome.
    /// </summary>
    public class JasperRESTAPI
    {
        private string _deviceID;
        private string _ICCID;
        private string _user;
        private string _apikey;
        private string _baseurl;
        private HttpClient httpclient;
        private HttpResponseMessage httpresponse;

        public JasperGETDeviceDetails Device { get; set;  }

        public string Code { get; set; }

        private JasperPUTDeviceDetails _attdevice;
        private string base64authentication;

        public JasperRESTAPI(string baseurl, string user, string apiKey, string deviceID, string ICCID)
        {
            _deviceID = deviceID;
            _ICCID = ICCID;
            _user = user;
            _apikey = apiKey;
            httpclient = new HttpClient();
            _baseurl = baseurl;
            // HTTP Basic credentials: base64 of "user:apikey".
            base64authentication = Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _apikey));
            
            //HTTP Head for Jasper Request
            httpclient.DefaultRequestHeaders.Accept.Clear();
            httpclient.DefaultRequestHeaders.Add("Accept", "application/json");
            httpclient.DefaultRequestHeaders.Add("Authorization", "Basic " + base64authentication);
        }

        /// <summary>
        /// Register the Board with Current deviceID,
        /// iccid is encrypted, and can only be accessed via the ?fields=iccid, status, deviceID pattern.
        /// </summary>
        /// <param name="currentDeviceICCID"></param>
        /// <returns></returns>
        public async Task<bool> SetDeviceID(string currentDeviceICCID)
        {
            try
            {

                _attdevice = new JasperPUTDeviceDetails();
                _attdevice.deviceID = _deviceID;
                _attdevice.status = "ACTIVATED";

                string json = JsonConvert.SerializeObject(_attdevice);

                // _baseurl must end with a separator, since the ICCID is appended with no slash.
                string uri = _baseurl.ToString() + currentDeviceICCID;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uri);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");//CONTENT-TYPE header

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {
                    // Code holds the status name, for example "OK" or "NotFound", or the exception
                    // text.
                    Code = httpresponse.StatusCode.ToString();
                    return true;
                }
                else
                {
                    Code = httpresponse.StatusCode.ToString();
                    return false;
                }

                //JasperPUTDeviceDetails returns[status, deviceID]

            }
            catch (Exception ex)
            {
                Code = ex.Message;
                return false;
            }

        }
        /// <summary>
        /// Search All Registered SIM with Current deviceID.
        /// iccid is encrypted, and can only be accessed via the ?fields=iccid, status, deviceID pattern.
        /// </summary>
        /// <param name="iccid"></param>
        /// <returns></returns>
        public async Task<JasperGETDeviceDetails> SearchDeviceID(string iccid)
        {
            try
            {
                // The lookup requests only these fields; the comma-separated field list is
                // appended after the ICCID.
                string uri = _baseurl + iccid + "?fields=iccid, status, deviceID";

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {
                    // Returns null for any non-success status or exception, so callers cannot tell
                    // not-found from a failure.
                    return await httpresponse.Content.ReadAsAsync<JasperGETDeviceDetails>();
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 
        /// Get ICC-ID(SIM) deviceID information in order to check whether the SIM is used in
        /// Production/Staging/Field Placement Line Board Before (Linked to other DeviceIDs
        /// If there are mismatches, return not empty string
        /// If there are no devices linked to the ICCID, return empty string
        /// If there are errors - the exception message)
        /// </summary>
        /// <param name="deviceID"
        /// ></param> the deviceID to match against
        /// <returns></returns>
        public async Task<string> WasSimLinkedToAnotherBoard(string deviceID)
        {
            // Checks this instance's _ICCID; the deviceID argument is only the ID to compare
            // against.
            try
            {
                string uri = _baseurl.ToString() + _ICCID + "?fields=iccid, status, deviceID";
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {

                   Device = await httpresponse.Content.ReadAsAsync<JasperGETDeviceDetails>();
                    Code = httpresponse.StatusCode.ToString();
                    
                    // An empty deviceID means the SIM is unlinked, and that yields the same empty
                    // result as a match.
                    if (String.IsNullOrWhiteSpace(Device.deviceID))
                        return string.Empty;
                    if (Device.deviceID == deviceID)
                        return string.Empty;
                    return Device.deviceID;
                }

                // Errors and non-success statuses also return empty, so check Code to tell them
                // from "not linked".
                Code = httpresponse.StatusCode.ToString();
                return string.Empty; //ICC-ID not registered with Jasper;
            }
            catch (Exception ex)
            {
                Code = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// 
        /// Get ICC-ID(SIM) status in order to check whether the SIM is used in
        /// Production/Staging/Field Placement Line Board Before
        /// we are checking whether a sim card should be activated or not.
        /// Status Value List [INITIAL, ACTIVATED, REACTIVATED, DEPLETION_NOTIFIED, DEACTIVATED, RETIRED, READY_RETIRE, REPLACED, STAGED, INVENTORY]
        /// </summary>
        /// <param name="deviceID"
        /// ></param> the deviceID to match against
        /// <returns></returns>
        public async Task<string> GetSimStatus( string deviceID)
        {
            // The deviceID argument is not used; the lookup uses _ICCID.
            try
            {
                string uri = _baseurl.ToString() + _ICCID + "?fields=iccid, status, deviceID";
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {

                    Device = await httpresponse.Content.ReadAsAsync<JasperGETDeviceDetails>();
                    Code = httpresponse.StatusCode.ToString();
                    if (String.IsNullOrWhiteSpace(Device.status))
                        return string.Empty;
                    return Device.status;
                }

                Code = httpresponse.StatusCode.ToString();
                return string.Empty; //ICC-ID not registered with Jasper;
            }
            catch (Exception ex)
            {
                Code = ex.Message;
                // On failure this returns an exception type name, for example
                // "HttpRequestException", instead of a status, so callers should compare against
                // known status values.
                return ex.InnerException?.GetType().Name ?? ex.GetType().Name;
            }
        }

        /// <summary>
        /// Sets this SIM to ACTIVATED and links it to _deviceID in one PUT.
        /// </summary>
        public async Task<bool> ActivateSim()
        {
            try
            {

                _attdevice = new JasperPUTDeviceDetails();
                _attdevice.deviceID = _deviceID;
                _attdevice.status = "ACTIVATED";

                string json = JsonConvert.SerializeObject(_attdevice);

                string uri = _baseurl.ToString() + _ICCID;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uri);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");//CONTENT-TYPE header

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {
                    Code = httpresponse.StatusCode.ToString();
                    return true;
                }
                else
                {
                    Code = httpresponse.StatusCode.ToString();
                    DebugMessage.Log(DebugMessageType.SEND, "Activate sim failed with code "+Code, null);
                    return false;
                }
                //JasperPUTDeviceDetails returns[status, deviceID]

            }
            catch (Exception ex)
            {
                Code = ex.Message;
                Console.WriteLine(ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Deactivates the given ICCID, which may differ from _ICCID, and clears its deviceID;
        /// registerdevice must not be null.
        /// </summary>
        public async Task<bool> DeactivateSim(JasperGETDeviceDetails registerdevice)
        {
            try
            {
                _attdevice = new JasperPUTDeviceDetails();
                _attdevice.deviceID = "";
                _attdevice.status = "DEACTIVATED";

                string json = JsonConvert.SerializeObject(_attdevice);

                string uri = _baseurl.ToString() + registerdevice.iccid;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uri);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");//CONTENT-TYPE header

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {
                    Code = httpresponse.StatusCode.ToString();
                    return true;
                }
                else
                {
                    Code = httpresponse.StatusCode.ToString();
                    return false;
                }

                //JasperPUTDeviceDetails returns[status, deviceID]

            }
            catch (Exception ex)
            {
                Code = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// In session means a start date and no end date; any error or non-success status reads as
        /// not in session.
        /// </summary>
        public async Task<bool> DeviceIsInSession()
        {
            try
            {
                string uri = _baseurl.ToString() + _ICCID+"/sessionInfo";
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

                httpresponse = await httpclient.SendAsync(request);
                if (httpresponse.IsSuccessStatusCode)
                {
                    var sessionInfo = await httpresponse.Content.ReadAsAsync<JasperGETSessionInfo>();
                    Code = httpresponse.StatusCode.ToString();

                    return sessionInfo.dateSessionStarted != null && sessionInfo.dateSessionEnded == null;
                }

                Code = httpresponse.StatusCode.ToString();
                DebugMessage.Log(DebugMessageType.SEND, "GET /sessionInfo failed with code "+Code, null);
                return false;
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.SEND, "DeviceIsInSession() failed: " + ex.Message, null);
                return false;
            }
        }
    }
}
