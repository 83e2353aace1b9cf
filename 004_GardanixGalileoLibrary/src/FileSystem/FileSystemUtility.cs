/*
 * Copies files between directory trees with byte-count progress, and answers small file-system
 * questions. ScanForFileDifferences walks both trees with FindFilesRecursive into root-relative
 * paths. It keeps files that are missing from the destination, differ in size, or are newer in the
 * source, and CopyDifferentFiles feeds that list to CopyFiles. Both path-based copy entry points
 * end in the tuple overload of CopyFiles, which streams the bytes, and PathCombine decides where
 * each relative path lands. The remaining members are standalone helpers for drives, unzipping,
 * folder names, opening files and resolving document paths.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
#endregion
namespace Gardanix.Galileo.Library.FileSystem
{
    public class FileSystemUtility
    {
        /// <summary>
        /// Relative paths from the scan are combined with both roots by CopyFiles, so a changed
        /// file in a subfolder lands at the same relative place under destinationPath, and missing
        /// subfolders are created on the way.
        /// </summary>
        public void CopyDifferentFiles(string sourcePath, string destinationPath, Action<double> reportProgress = null)
        {
            List<string> files = ScanForFileDifferences(sourcePath, destinationPath);
            CopyFiles(files, sourcePath, destinationPath, reportProgress);
        }

        /// <summary>
        /// Returns paths relative to sourcePath, each starting with a separator, e.g. root C:\src
        /// and file C:\src\a\b.txt give \a\b.txt. A missing sourcePath yields an empty list. Files
        /// that exist only in the destination are ignored, and nothing is deleted.
        /// </summary>
        public List<string> ScanForFileDifferences(string sourcePath, string destinationPath)
        {
            var output = new List<string>();
            if (!Directory.Exists(sourcePath))
            {
                return output;
            }
            var fromSet = new SortedSet<string>();
            FindFilesRecursive(sourcePath, sourcePath, fromSet);
            var toSet = new SortedSet<string>();
            // A missing destinationPath is treated as empty, because the recursive scan calls
            // Directory.GetDirectories on it.
            if (Directory.Exists(destinationPath))
            {
                FindFilesRecursive(destinationPath, destinationPath, toSet);
            }
            // Source-only files come first, in the sorted order of the set.
            output.AddRange(fromSet.Except(toSet));
            // From here on, fromSet holds only the files present in both trees.
            fromSet.IntersectWith(toSet);
            var same = fromSet.Select(f => new { FromFile = new FileInfo(PathCombine(sourcePath, f)), ToFile = new FileInfo(PathCombine(destinationPath, f)) }).ToList();
            // A file present on both sides is listed when its length differs or the source was
            // written later (UTC); a destination that is newer but the same length is left alone.
            // Cutting sourcePath out of FullName gives the same relative form as the scan.
            output.AddRange(same.Where(f => f.FromFile.Length != f.ToFile.Length || f.FromFile.LastWriteTimeUtc > f.ToFile.LastWriteTimeUtc).Select(f => f.FromFile.FullName.Replace(sourcePath, "")));
            return output;
        }

        public void CopyDirectory(string sourceDirectory, string destinationDirectory, Action<double> reportProgress = null)
        {
            var files = Directory.GetFiles(sourceDirectory, "*.*", SearchOption.AllDirectories).ToList();
            CopyFiles(files, sourceDirectory, destinationDirectory, reportProgress);
        }

        /// <summary>
        /// Each tuple is (source file, destination file). Progress is the running byte count
        /// divided by the total size of the sources that exist at the start, e.g. 64 KB copied of
        /// 256 KB reports 0.25. A final 1 is reported at the end even if some files failed.
        /// </summary>
        public void CopyFiles(List<Tuple<string, string>> files, Action<double> reportProgress = null)
        {
            if (reportProgress == null)
            {
                // A no-op callback lets the loop report progress without null checks.
                reportProgress = d => { };
            }
            var realFiles = files.Where(f => File.Exists(f.Item1)).Select(f => new FileInfo(f.Item1)).ToList();
            double totalSize = realFiles.Sum(f => f.Length);
            double totalCopied = 0;
            foreach (var file in files)
            {
                // Parent folders of each destination are created first, since File.Open with
                // FileMode.Create does not create directories.
                var directory = Path.GetDirectoryName(file.Item2);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                int offset = 0;
                // Files are copied in 128 KB chunks, with progress reported after each chunk.
                int bufferSize = 128*1024;
                try
                {
                    // FileMode.Create overwrites an existing destination file.
                    using (FileStream sourceStream = File.Open(file.Item1, FileMode.Open, FileAccess.Read))
                    using (FileStream destinationStream = File.Open(file.Item2, FileMode.Create, FileAccess.Write))
                    {
                        while (true)
                        {
                            var buffer = new byte[bufferSize];
                            int bytesRead = sourceStream.Read(buffer, offset, bufferSize);
                            if (bytesRead <= 0)
                            {
                                break;
                            }
                            destinationStream.Write(buffer, 0, bytesRead);
                            totalCopied += bytesRead;
                            reportProgress(totalCopied/totalSize);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A file that cannot be opened, read or written is logged and skipped, and the
                    // remaining files are still copied.
                    Gardanix.Galileo.Library.Debugging.DebugMessage.Log(Debugging.DebugMessageType.Info, "FileSystemUtility"+e.Message);
                }
            }
            reportProgress(1);
        }

        /// <summary>
        /// Source files that do not exist are dropped here. With a blank sourceRoot, every file
        /// goes straight into destinationRoot under its bare name, so subfolders are flattened.
        /// Otherwise the source root is cut from the full path and the rest is placed under
        /// destinationRoot, e.g. C:\src\a\b.txt with root C:\src goes to destinationRoot\a\b.txt.
        /// </summary>
        public void CopyFiles(List<string> files, string sourceRoot, string destinationRoot, Action<double> reportProgress = null)
        {
            if (reportProgress == null)
            {
                reportProgress = d => { };
            }
            var filesToCopy = files
                .Where(f => File.Exists(PathCombine(sourceRoot ?? "", f)))
                .Select(f => new FileInfo(PathCombine(sourceRoot ?? "", f)))
                .ToList()
                .Select(file =>
                {
                    var outputFile = Path.Combine(destinationRoot, file.Name);
                    if (!string.IsNullOrWhiteSpace(sourceRoot))
                    {
                        outputFile = this.PathCombine(destinationRoot, file.FullName.Replace(sourceRoot, ""));
                    }
                    return Tuple.Create(file.FullName, outputFile);
                })
                .ToList();
            CopyFiles(filesToCopy, reportProgress);
        }

        /// <summary>
        /// Separators are trimmed because Path.Combine drops path1 when path2 starts with a
        /// separator. PathCombine(C:\dst\, \a\b.txt) gives C:\dst\a\b.txt, whereas Path.Combine
        /// alone would give \a\b.txt.
        /// </summary>
        public string PathCombine(string path1, string path2)
        {
            return Path.Combine(path1.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), path2.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        public List<DriveInfo> FindRemovableDrives()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            return drives.Where(d => d.DriveType == DriveType.Removable).ToList();
        }

        public List<string> Unzip(string zipFilePath, string unzipDirectory)
        {
            string baseDirectory = Path.GetDirectoryName(zipFilePath);
            // The two-argument ExtractToDirectory throws if an extracted file already exists. The
            // returned list holds every file under unzipDirectory, including any that were there
            // before.
            ZipFile.ExtractToDirectory(zipFilePath, unzipDirectory);
            return Directory.GetFiles(unzipDirectory, "*.*", SearchOption.AllDirectories).ToList();
        }

        /// <summary>
        /// Returns the name of the folder that directly contains the path, e.g.
        /// C:\data\docs\manual.pdf gives docs. Null or whitespace input gives an empty string.
        /// </summary>
        public string GetTopLevelDirectoryName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }
            return Path.GetDirectoryName(path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).LastOrDefault();
        }

        /// <summary>
        /// Walks depth-first, visiting subfolders before a folder's own files, and adds each file
        /// with rootPath removed. The SortedSet drops duplicates and keeps the entries sorted.
        /// </summary>
        private void FindFilesRecursive(string rootPath, string path, SortedSet<string> list)
        {
            foreach (string directory in Directory.GetDirectories(path))
            {
                FindFilesRecursive(rootPath, directory, list);
            }
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                list.Add(file.Replace(rootPath, ""));
            }
        }

        /// <summary>
        /// Returns the same path so a caller can create and use a folder in one expression.
        /// </summary>
        public string EnsureDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public void OpenFile(string path)
        {
            System.Diagnostics.Process.Start(path);
        }

        /// <summary>
        /// Paths that start with "http" are checked with a web request. A non-success status or an
        /// unreachable server returns false.
        /// </summary>
        public bool TryGetDocumentPath(string path, IEnumerable<string> pathRoots, out string outpath)
        {
            outpath = path;
            if (path.StartsWith("http"))
            {
                // Only the response status is checked, and outpath stays the URL.
                var request = (HttpWebRequest)WebRequest.Create(path);
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                            return true;
                        else
                            return false;
                    }
                }
                catch (WebException)
                {
                    return false;
                }
            }
            else
            {
                // Relative paths are tried against each root in order, and the first file that
                // exists wins and becomes outpath. Otherwise the path is checked as given, and
                // outpath stays equal to path.
                if (!Path.IsPathRooted(path) && pathRoots != null)
                {
                    foreach (var root in pathRoots)
                    {
                        var testPath = Path.Combine(root, path);
                        if (File.Exists(testPath))
                        {
                            outpath = testPath;
                            return true;
                        }
                    }
                }
                return File.Exists(path);
            }
        }
    }
}
