namespace Gardanix.Galileo.Azure.Library.JasperATT
{
    /// <summary>
    /// REST API Response from https://restapi19.att.com/rws/api/v1/devices/{ICCID}/sessionInfo (GET){
    /// Example:{"dateSessionStarted":"2018-03-20T15:12:13-07:00",
    /// "sessionEndStatus":"SESSION_TERMINATION_REQUESTED_BY_NETWORK",
    /// "ipAddress":"10.125.43.100",
    /// "dateSessionEnded":null,
    /// "subscriptionName":"NLD_Boot_V1_2",
    /// "containerId":538260200017430,
    /// "ipv6Address":null,
    /// "iccid":"89882250000208997219",
    /// "bytesTxV6":null,
    /// "dateSessionTimedOut":null,
    /// "bytesRxTotal":null,
    /// "bytesTxTotal":null,
    /// "bytesRxV6":null}
    /// </summary>
    public class JasperGETSessionInfo
    {
        /// <summary>
        /// Only these fields of the session response are read; Newtonsoft ignores the rest.
        /// </summary>
        public string iccid { get; set; }
        public string ipAddress { get; set; }
        public string ipv6Address { get; set; }
        public string dateSessionStarted { get; set; }
        public string dateSessionEnded { get; set; }
    }
}
