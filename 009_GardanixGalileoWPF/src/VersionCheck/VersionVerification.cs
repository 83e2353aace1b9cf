/*
 * Decides whether the installed application and its resource folder match the latest published
 * release. GetVersionLatest first pings a public host on a worker thread, and if that fails it
 * returns a result with ConnectedToInternet false. Otherwise CheckIfLatest runs two lookups in
 * parallel. One hashes every file under the folder path and takes a dotted version number from the
 * application name. The other downloads a CSV from Azure blob storage and keeps its first record.
 * A failure inside either lookup is logged and makes the check return null instead of a result.
 */
namespace Gardanix.Galileo.WPF.VersionCheck
{
    using Library.Debugging;
    using CsvHelper;
    using DevExpress.Xpf.Core;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public class VersionVerification
    {
        /// <summary>
        /// The root of the hashed resource tree; null or empty skips hashing, so the local info
        /// comes back null.
        /// </summary>
        private readonly string _folderPath;
        /// <summary>
        /// The version is read from this string by regex, e.g. "App 4.15.3565.0" gives
        /// "4.15.3565.0". A name without a dotted number gives an empty string, which
        /// CompareVersions cannot parse and so treats as latest.
        /// </summary>
        private readonly string _applicationName;

        public VersionVerification(string folderPath, string applicationName)
        {
            _folderPath = folderPath;
            _applicationName = applicationName;
        }

        /// <summary>
        /// Calculates an MD5 hash value and current SE version based on the current machine's resource folder
        /// </summary>
        /// <returns>A version info composed of a hash value and a version string</returns>
        private VersionInfo GetInstalledVersionInfo()
        {
            if (!string.IsNullOrEmpty(_folderPath))
            {
                try
                {
                    VersionInfo installedVersionInfoResult = new VersionInfo();

                    // Sorting the paths makes the hash independent of the order in which the file
                    // system enumerates files.
                    string[] files = Directory.GetFiles(_folderPath, "*", SearchOption.AllDirectories)
                        .OrderBy(p => p).ToArray();

                    using (MD5 md5 = MD5.Create())
                    {
                        foreach (string file in files)
                        {
                            // Each path is hashed along with its contents, and the paths begin
                            // with _folderPath as passed, so a renamed file or a different install
                            // location changes the hash even when the bytes are identical.
                            byte[] pathBytes = Encoding.UTF8.GetBytes(file);
                            md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);

                            byte[] contentBytes = File.ReadAllBytes(file);
                            md5.TransformBlock(contentBytes, 0, contentBytes.Length, contentBytes, 0);
                        }

                        // The final block must be processed before md5.Hash can be read.
                        md5.TransformFinalBlock(new byte[0], 0, 0);

                        // Lower-case hex without dashes, 32 characters for MD5.
                        installedVersionInfoResult.HashValue = BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
                        installedVersionInfoResult.ApplicationVersion = Regex.Match(_applicationName, @"\b\d+(?:\.\d+)+").Value;

                        DebugMessage.Log(DebugMessageType.VersionCheck, $"Local resource folder hash: {installedVersionInfoResult.HashValue}, Local SE version: {installedVersionInfoResult.ApplicationVersion}");

                        return installedVersionInfoResult;
                    }
                }
                catch (Exception e)
                {
                    DebugMessage.Log(DebugMessageType.VersionCheck, $"Error calculating local version: {e.Message}");
                }
            }

            return null;
        }

        private VersionInfo GetLatestVersionInfo()
        {
            try
            {
                // The connection string comes from the app settings key, and the blob is read from
                // the "prod" container under the account's primary blob URI.
                CloudStorageAccount cloudStorageAccount = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["VersionCheckStorageConnString"]);
                CloudBlobContainer cloudBlobContainer = new CloudBlobContainer(new Uri(cloudStorageAccount.BlobStorageUri.PrimaryUri, "/prod"), cloudStorageAccount.Credentials);
                CloudBlob remoteVersionInfoFile = cloudBlobContainer.GetBlobReference("LatestVersionInfo.csv");

                Stream versionInfoStream = new MemoryStream();
                remoteVersionInfoFile.DownloadToStream(versionInfoStream);
                string csv = versionInfoStream.ReadString();

                using (StringReader sr = new StringReader(csv))

                using (CsvReader csvReader = new CsvReader(sr))
                {
                    // Only the first record is used; an empty CSV makes index 0 throw, which is
                    // caught below and yields null.
                    List<VersionInfo> azureVersionInfoResult = csvReader.GetRecords<VersionInfo>().ToList();

                    DebugMessage.Log(DebugMessageType.VersionCheck, $"Azure resource folder hash: {azureVersionInfoResult[0].HashValue}, Azure SE version: {azureVersionInfoResult[0].ApplicationVersion}");

                    return azureVersionInfoResult[0];
                }
            }
            catch (Exception e)
            {
                DebugMessage.Log(DebugMessageType.VersionCheck, $"Error downloading remote version info: {e.Message}");
            }

            return null;
        }

        private bool InternetConnectionExists()
        {
            bool pingSuccess = false;
            Ping ping = null;
            // A single ping with no retry; a timeout or an exception both count as offline.
            string url = "www.google.com";

            try
            {
                ping = new Ping();
                pingSuccess = ping.Send(url).Status == IPStatus.Success;
            }
            catch (Exception e)
            {
                DebugMessage.Log(DebugMessageType.VersionCheck, $"Error pinging google: {e.Message}");
            }
            finally
            {
                ping?.Dispose();
            }

            return pingSuccess;
        }

        private VersionLatest CheckIfLatest()
        {
            VersionLatest versionResult = new VersionLatest();
            VersionInfo installedVersionInfoResult = new VersionInfo();
            VersionInfo latestVersionInfoResult = new VersionInfo();

            // Both child tasks are attached to the parent, so Wait returns only after both lookups
            // finish. Their results are read from the captured locals, not from the Task objects,
            // and this overwrites the placeholder instances created above.
            Task.Factory.StartNew(() =>
            {
                Task<VersionInfo>.Factory.StartNew(() =>
                {
                    installedVersionInfoResult = GetInstalledVersionInfo();
                    return installedVersionInfoResult;
                }, TaskCreationOptions.AttachedToParent);

                Task<VersionInfo>.Factory.StartNew(() =>
                {
                    latestVersionInfoResult = GetLatestVersionInfo();
                    return latestVersionInfoResult;
                }, TaskCreationOptions.AttachedToParent);
           }).Wait();

            // Compare versions in given order (Major, Minor, Build, Revision)
            if (latestVersionInfoResult != null && installedVersionInfoResult != null)
            {
                // True when the local version is equal to or newer than the remote one.
                versionResult.IsApplicationLatest = CompareVersions(installedVersionInfoResult.ApplicationVersion, latestVersionInfoResult.ApplicationVersion);
                // Case-insensitive, so a remote hash in upper-case hex still matches the
                // lower-case local hash.
                versionResult.IsResourceLatest = string.Equals(installedVersionInfoResult.HashValue, latestVersionInfoResult.HashValue, StringComparison.OrdinalIgnoreCase);

                return versionResult;
            }

            return null;
        }

        // Assuming that given version string is written in a decimal format (e.g. "4.15.3565.0")
        private bool CompareVersions(string localVersion, string remoteVersion)
        {
            List<int> localVersionParts, remoteVersionParts;

            try
            {
                // A non-numeric or empty part makes int.Parse throw, and the catch then reports
                // the version as latest.
                localVersionParts = localVersion.Split('.').Select(x => int.Parse(x)).ToList();
                remoteVersionParts = remoteVersion.Split('.').Select(x => int.Parse(x)).ToList();
            }
            catch (Exception)
            {
                // If parsing of given string fails then return true (Default)
                return true;
            }

            for (int i = 0; i < Math.Min(localVersionParts.Count, remoteVersionParts.Count); i++)
            {
                if (remoteVersionParts[i] > localVersionParts[i])
                {
                    return false;
                }
                else if (remoteVersionParts[i] < localVersionParts[i])
                {
                    DebugMessage.Log(DebugMessageType.VersionCheck, "IMPORTANT! Local SE version exceeds Azure SE version. Azure SE version should be updated");
                    return true;
                }
            }

            return true;
        }

        public async Task<VersionLatest> GetVersionLatest()
        {
            // Both the ping and the blocking CheckIfLatest run on the thread pool, so the caller's
            // thread is not held.
            if (await Task.Run(() => InternetConnectionExists()))
            {
                // This can still be null when either lookup failed.
                return await Task.Run(() => CheckIfLatest());
            }

            return new VersionLatest() { ConnectedToInternet = false };
        }
    }
}
