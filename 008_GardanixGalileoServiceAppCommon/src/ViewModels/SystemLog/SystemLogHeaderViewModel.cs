/*
 * Saves the text held in SystemLogData to a user-picked .txt file, then writes a gzip copy of that
 * file beside it. SaveLog reads only the SystemLogData property, so its owner must fill that
 * property before a save. The two visibility flags are plain bound state. Any failure in the
 * dialog, the write or the compression is caught and logged as an error, not thrown.
 */
using Caliburn.Micro;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Gardanix.Galileo.Library.Debugging;
using Win32 = Microsoft.Win32;  // need to alias to avoid confusion with Caliburn.Micro

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.SystemLog
{
    public class SystemLogHeaderViewModel : PropertyChangedBase
    {
        private SystemLogViewModel _systemLogViewModel;

        public SystemLogHeaderViewModel(SystemLogViewModel LogViewModel)
        {
            this._systemLogViewModel = LogViewModel;
        }
        public void SaveLog()
        {
            try
            {

                Win32.SaveFileDialog objSaveFileDialog = new Win32.SaveFileDialog();
                objSaveFileDialog.Filter = "text files |*.txt";

                StringBuilder strPath = new StringBuilder();
                string strFileName = string.Empty;
                // ShowDialog returns a nullable bool. Cancelling or closing the dialog leaves
                // strFileName empty, so the compression step below is skipped.
                if (objSaveFileDialog.ShowDialog() == true)
                {
                    //Write the log content to the specified file. 
                    using (StreamWriter writer = new StreamWriter(objSaveFileDialog.FileName, false, Encoding.GetEncoding("Windows-1252")))
                    {
                        // The file is overwritten, not appended, and is encoded as Windows-1252.
                        writer.WriteLine(_SystemLogData);
                    }

                    // Splitting on backslashes rebuilds the folder with a trailing separator. For
                    // example, C:\Logs\run.txt gives strPath C:\Logs\ and strFileName run.txt.
                    var Directories = objSaveFileDialog.FileName.Split('\\');

                    for (int i = 0; i < Directories.Length - 1; i++)
                    {
                        strPath.Append(Directories[i] + @"\");
                    }
                    strFileName = Directories[Directories.Length - 1];
                }
                if (strFileName != string.Empty && strPath.ToString() != string.Empty)
                {
                    // The saved file name is used as the GetFiles search pattern, so the loop
                    // finds the file just written and creates C:\Logs\run.txt.gz next to it.
                    // File.Create replaces any older .gz of that name.
                    DirectoryInfo dir = new DirectoryInfo(strPath.ToString());
                    //Compress
                    foreach (FileInfo fileToCompress in dir.GetFiles(strFileName))
                    {
                        using (FileStream originalFileStream = fileToCompress.OpenRead())
                        {
                            using (FileStream compressedFileStream = File.Create(fileToCompress.FullName + ".gz"))
                            {
                                using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                                {
                                    // The nested usings dispose the GZipStream first, which
                                    // flushes the compressed data into the .gz file before the
                                    // file stream closes.
                                    originalFileStream.CopyTo(compressionStream);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If writing succeeded but compression failed, the .txt stays on disk without its
                // .gz copy.
                DebugMessage.Log(DebugMessageType.Error ,$"Exception caught while attempting to save out logs. Please make sure there is space available - {ex.ToString()}");
            }
        }

        private string _SystemLogData;
        /// <summary>
        /// Holds the text that SaveLog writes. The setter raises a change notice only when the
        /// value actually differs.
        /// </summary>
        public string SystemLogData
        {
            get { return _SystemLogData; }
            set { 
                if(_SystemLogData != value)
                {
                    _SystemLogData = value;
                    NotifyOfPropertyChange(() => this.SystemLogData);
                }
            }
        }

        private bool _SystemLogSaveIsVisible;
        public bool SystemLogSaveIsVisible
        {
            get { return _SystemLogSaveIsVisible; }
            set {
                if(_SystemLogSaveIsVisible != value)
                {
                    _SystemLogSaveIsVisible = value;
                    NotifyOfPropertyChange(() => this.SystemLogSaveIsVisible);
                }
            }
        }

        private bool _RebootWarningIsVisible;
        public bool RebootWarningIsVisible
        {
            get { return _RebootWarningIsVisible; }
            set {
                if(_RebootWarningIsVisible != value)
                {
                    _RebootWarningIsVisible = value;
                    NotifyOfPropertyChange(() => this.RebootWarningIsVisible);
                }
            }
        }



    }
}
