/*
 * Runs VersionVerification's private CheckIfLatest through reflection, against a temp folder that
 * holds an empty resources file. A local HttpListener answers for the version CSV. A background
 * loop answers one request at a time: it serves _csv at the CSV path when set and returns 404
 * otherwise. Each test sets _csv, or leaves it null, before calling Check.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Gardanix.Galileo.WPF.VersionCheck;
using Xunit;

namespace Gardanix.Tests.WPF
{
    /// <summary>
    /// The check is taken past its internet ping (a fixed outside host) straight to the
    /// comparison, with the storage of App.config served by a local blob stand-in.
    /// </summary>
    public class VersionCheckTests : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _folder = Path.Combine(Path.GetTempPath(), "ver-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Written by the test thread and read by the listener loop on each request. While it is
        /// null, every request gets a 404.
        /// </summary>
        string _csv;

        public VersionCheckTests()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "AppResources.xml"), "<Resources />");
            _listener.Prefixes.Add("http://localhost:47311/");
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, and returning here ends
                    // the loop.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    if (_csv != null && ctx.Request.Url.AbsolutePath == "/prod/LatestVersionInfo.csv")
                    {
                        var body = Encoding.UTF8.GetBytes(_csv);
                        // These are response headers in the form Azure Blob Storage sends for a
                        // block blob.
                        ctx.Response.Headers["x-ms-blob-type"] = "BlockBlob";
                        ctx.Response.Headers["ETag"] = "\"1\"";
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Passing null as the argument array invokes the parameterless private method. The current
        /// version given is 4.15.3565.0.
        /// </summary>
        VersionLatest Check() =>
            (VersionLatest)typeof(VersionVerification).GetMethod("CheckIfLatest", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new VersionVerification(_folder, "Service Tool 4.15.3565.0"), null);

        [Fact]
        public void NewerPublishedVersionIsNotLatest()
        {
            _csv = "HashValue,ApplicationVersion\r\nabc123,4.16.0.0\r\n";
            var result = Check();
            Assert.False(result.IsApplicationLatest);
            Assert.False(result.IsResourceLatest);
        }

        [Fact]
        public void MissingVersionFileGivesNoResult()
        {
            // With _csv left null, the CSV request gets a 404, and the check returns null instead
            // of a result.
            Assert.Null(Check());
        }
    }
}
