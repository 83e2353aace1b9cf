using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.Firmware
{
    /// <summary>
    /// Reads and writes firmware packages: a zip holding "manifest.xml" (the PackageManifest) and
    /// every firmware file under its bare file name.
    /// </summary>
    public class FirmwarePackageHandler
    {
        private const string MANIFEST_ENTRY = "manifest.xml";
        private readonly string _tempDirectory;

        public FirmwarePackageHandler(string tempDirectory)
        {
            _tempDirectory = tempDirectory;
        }

        /// <summary>
        /// Reads only the manifest; file names stay as stored in the package.
        /// </summary>
        public PackageManifest ExtractManifest(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                return ReadManifest(zip, path);
            }
        }

        /// <summary>
        /// Reads the manifest and extracts every file into a new folder of the temp directory; each
        /// file's Name becomes the full path of its extracted copy.
        /// </summary>
        public PackageManifest ReadFile(string path)
        {
            string directory = Path.Combine(_tempDirectory, Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                PackageManifest manifest = ReadManifest(zip, path);
                foreach (FirmwareFile file in manifest.Targets.SelectMany(t => t.FirmwareFiles))
                {
                    string extracted = Path.Combine(directory, Path.GetFileName(file.Name));
                    if (!File.Exists(extracted))
                    {
                        zip.GetEntry(Path.GetFileName(file.Name)).ExtractToFile(extracted);
                    }
                    file.Name = extracted;
                }
                return manifest;
            }
        }

        /// <summary>
        /// Writes the package: the files named by the manifest, then the manifest with bare file
        /// names. progress gets the fraction of files written.
        /// </summary>
        public void WriteFile(string path, PackageManifest manifest, Action<double> progress, Action complete)
        {
            var files = manifest.Targets.SelectMany(t => t.FirmwareFiles).ToList();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                for (int i = 0; i < files.Count; i++)
                {
                    zip.CreateEntryFromFile(files[i].Name, Path.GetFileName(files[i].Name));
                    progress?.Invoke((i + 1) / (double)files.Count);
                }
                var names = files.Select(f => f.Name).ToList();
                files.ForEach(f => f.Name = Path.GetFileName(f.Name));
                using (Stream stream = zip.CreateEntry(MANIFEST_ENTRY).Open())
                {
                    new XmlSerializer(typeof(PackageManifest)).Serialize(stream, manifest);
                }
                for (int i = 0; i < files.Count; i++)
                {
                    files[i].Name = names[i];
                }
            }
            complete?.Invoke();
        }

        private static PackageManifest ReadManifest(ZipArchive zip, string path)
        {
            using (Stream stream = zip.GetEntry(MANIFEST_ENTRY).Open())
            {
                var manifest = (PackageManifest)new XmlSerializer(typeof(PackageManifest)).Deserialize(stream);
                manifest.PackageLocation = path;
                return manifest;
            }
        }
    }
}
