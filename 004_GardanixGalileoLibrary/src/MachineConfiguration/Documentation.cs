#region Imports
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    /// <summary>
    /// XML container that holds the document files and the root folders used to resolve their
    /// paths.
    /// </summary>
    public class Documents
    {
        public Documents()
        {
            this.Files = new List<DocumentFile>();
            this.RootPaths = new List<DocumentRootPath>();
        }

        [XmlArray]
        [XmlArrayItem(ElementName = "File")]
        public List<DocumentFile> Files { get; set; }

        [XmlArray]
        [XmlArrayItem(ElementName = "Path")]
        public List<DocumentRootPath> RootPaths { get; set; }
    }

    public class DocumentRootPath
    {
        [XmlAttribute]
        public string Path { get; set; }
    }

    public class DocumentFile
    {
        /// <summary>
        /// The name of this document.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The path of this document file.
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        /// <summary>
        /// The culture to show this document for.
        /// 
        /// This should be blank for all cultures. Otherwise use Language Codes: http://msdn.microsoft.com/en-us/library/ee825488(v=cs.20).aspx
        /// </summary>
        [XmlAttribute]
        public string Locale { get; set; }

        /// <summary>
        /// The lookup runs once per instance. Later calls get the same task, even if they pass
        /// different rootPaths.
        /// </summary>
        private object padlock = new object();
        private Task<string> _findExistingPathTask;
        /// <summary>
        /// Combines the `Path` with RootPaths until a match is found, otherwise returns an empty string.
        /// </summary>
        public Task<string> GetFullPath(List<DocumentRootPath> rootPaths)
        {
            // The lock makes sure concurrent callers start only one lookup task.
            lock (padlock)
            {
                if (this._findExistingPathTask == null)
                {
                    this._findExistingPathTask = Task.Run(() =>
                    {
                        var searchPaths = new List<string>();
                        // When the app setting ResourceFilesLocalPath is present, it is searched
                        // before any configured root path.
                        var settingsPath = ConfigurationManager.AppSettings["ResourceFilesLocalPath"];
                        if (!string.IsNullOrWhiteSpace(settingsPath))
                        {
                            searchPaths.Add(settingsPath);
                        }
                        searchPaths.AddRange(rootPaths.Select(p => p.Path));
                        var fileUtility = new Gardanix.Galileo.Library.FileSystem.FileSystemUtility();
                        string outpath;
                        if (fileUtility.TryGetDocumentPath(Path, searchPaths, out outpath))
                        {
                            return outpath;
                        }
                        // An empty string means the document was not found locally. A URL path
                        // whose request fails faults the task instead.
                        return "";
                    });
                }
            }
            return _findExistingPathTask;
        }
    }
}
