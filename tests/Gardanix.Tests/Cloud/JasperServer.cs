/*
 * Runs an HTTP server on a free loopback port that answers the SIM REST client's requests from two
 * public dictionaries keyed by ICCID, which the tests fill before making any calls. One background
 * loop serves the requests one at a time until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library.JasperATT;
using Newtonsoft.Json;

namespace Gardanix.Tests.Cloud
{
    /// <summary>
    /// Local stand-in for the Jasper SIM REST server on 127.0.0.1: GET and PUT of
    /// devices/{iccid} and GET of devices/{iccid}/sessionInfo, answered from the state a test sets.
    /// </summary>
    public sealed class JasperServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, JasperGETDeviceDetails> Devices = new Dictionary<string, JasperGETDeviceDetails>();
        public readonly Dictionary<string, JasperGETSessionInfo> Sessions = new Dictionary<string, JasperGETSessionInfo>();
        public string BaseUrl { get; }

        public JasperServer()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped again so HttpListener can
            // bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/rws/api/v1/devices/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, which ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // The path is cut after the base path, so "/rws/api/v1/devices/8901/sessionInfo"
                // becomes ["8901", "sessionInfo"].
                var path = context.Request.Url.AbsolutePath.Substring(new Uri(BaseUrl).AbsolutePath.Length).Split('/');
                object answer = null;
                lock (Devices)
                {
                    Devices.TryGetValue(path[0], out var device);
                    // A sessionInfo request is answered whatever its HTTP method.
                    if (path.Length == 2 && path[1] == "sessionInfo") answer = Sessions.TryGetValue(path[0], out var s) ? s : null;
                    else if (device != null && context.Request.HttpMethod == "PUT")
                    {
                        // A PUT copies only status and deviceID onto the stored device, so a later
                        // GET shows them; a PUT for an unknown ICCID falls through to a null
                        // answer.
                        var update = JsonConvert.DeserializeObject<JasperPUTDeviceDetails>(new StreamReader(context.Request.InputStream).ReadToEnd());
                        device.status = update.status;
                        device.deviceID = update.deviceID;
                        answer = update;
                    }
                    else answer = device;
                }
                // A null answer becomes a 404 with a JSON errorMessage body; anything else is
                // serialized with status 200.
                var bytes = Encoding.UTF8.GetBytes(answer == null ? "{\"errorMessage\":\"Not found\"}" : JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
