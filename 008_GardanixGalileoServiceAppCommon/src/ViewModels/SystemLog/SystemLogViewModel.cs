/*
 * Shows a machine's system log on screen and hands the full text to the header view model for
 * saving. The constructor subscribes for progress events and starts reading on a background task.
 * Machines whose debug log method is FILE are mounted as mass storage, and the ui-touchscreen log
 * files in the drive's log folder are read, with gzip files unpacked through a temporary folder.
 * Otherwise, or when no drive is mounted, the datalog is downloaded through the API and progress
 * arrives in Handle. A completion callback switches the view from the waiting text to the log
 * content, and FILE machines then have all modules reset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.API.Datalog.Events;
using Gardanix.Galileo.ServiceApp.Common.Events;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using Gardanix.Galileo.Library.Debugging;
using static Gardanix.Galileo.Library.Extensions;
using System.IO.Compression;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.SystemLog
{
    public class SystemLogViewModel : MainAreaContentViewModel,
        IHandle<DatalogDownloadProgressEvent>
    {
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IDialogService _dialogService;
        private IApplicationResourcesManager _resources;
        private FirmwareProgrammer _firmwareProgrammer;
        private SystemLogHeaderViewModel _systemLogHeaderViewModel;
        private string _mountPath = null;

        private double _DownloadPercentComplete;
        public double DownloadPercentComplete
        {
            get { return _DownloadPercentComplete; }
            set
            {
                if (_DownloadPercentComplete != value)
                {
                    // Values above 1 are clamped, keeping progress at most 1. For example, 1.2 is
                    // stored as 1.
                    if (value > 1)
                        value = 1;

                    _DownloadPercentComplete = value;
                    NotifyOfPropertyChange(() => DownloadPercentComplete);
                    NotifyOfPropertyChange(() => ProgressVisibility);
                }
            }
        }

        public Visibility ProgressVisibility
        {
            get
            {
                // Visible only strictly between 0 and 1, so the bar stays hidden before the first
                // progress report and once the download reaches 1.
                if (_DownloadPercentComplete > 0 && _DownloadPercentComplete < 1)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        private bool _ScrollViewerContentIsVisible;
        public bool ScrollViewerContentIsVisible
        {
            get { return _ScrollViewerContentIsVisible; }
            set
            {
                if (_ScrollViewerContentIsVisible != value)
                {
                    _ScrollViewerContentIsVisible = value;
                    NotifyOfPropertyChange(() => ScrollViewerContentIsVisible);
                }
            }
        }

        private bool _WaitingForReadingIsVisible;
        public bool WaitingForReadingIsVisible
        {
            get { return _WaitingForReadingIsVisible; }
            set
            {
                if (_WaitingForReadingIsVisible != value)
                {
                    _WaitingForReadingIsVisible = value;
                    NotifyOfPropertyChange(() => WaitingForReadingIsVisible);
                }
            }
        }

        public override object SidebarView
        {
            get
            {
                return null;
            }
        }

        public override object HeaderView
        {
            get { return _systemLogHeaderViewModel; }
        }

        public override bool CanNavigateHome
        {
            get { return false; }
        }

        private string _SystemLogText;
        public string SystemLogText
        {
            get { return _SystemLogText; }
            set
            {
                if (_SystemLogText != value)
                {
                    _SystemLogText = value;
                    NotifyOfPropertyChange(() => SystemLogText);
                }
            }
        }

        public SystemLogViewModel(MachineConfig config, IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator,
            IApplicationOptionsProvider applicationOptions, ITextTranslator translator, IDialogService dialogService, string machineType, IWindowManager windowManager)
        {
            _connectionManager = connectionManager;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _resources = resources;

            SystemLogText = "";

            this._firmwareProgrammer = new FirmwareProgrammer(config, connectionManager, eventAggregator, translator);
            _systemLogHeaderViewModel = new SystemLogHeaderViewModel(this);
            _systemLogHeaderViewModel.SystemLogSaveIsVisible = true;

            // Subscription is skipped in the designer, so progress events reach Handle only at run
            // time.
            if (!PlatformProvider.Current.InDesignMode)
            {
                _eventAggregator.Subscribe(this);
            }

            // The home button starts visible. StartGettingLogs hides it while a FILE machine is
            // mounted, and the module reset callback shows it again.
            _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(true));

            ShowWaitingText();
            ReadingLogs();
        }

        /// <summary>
        /// Does nothing, and never invokes complete, unless a machine is connected with a config
        /// loaded, so the view stays on the waiting text.
        /// </summary>
        private async Task StartGettingLogs(Action<bool> complete)
        {
            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
            {
                List<DriveInfo> drives = new List<DriveInfo>();


                // Only FILE machines are mounted. For any other method, drives stays empty and the
                // datalog download in the else branch is used.
                if (_connectionManager.MachineConfig.DebugLogMethod == "FILE")
                {
                    _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(false));
                    drives = await _firmwareProgrammer.MountMassStorageAsync(0x01, 1);
                }
            

                if (drives.Count != 0)
                {
                    foreach (DriveInfo driveInfo in drives)
                    {
                        string[] files = Directory.GetDirectories(driveInfo.ToString());


                        _mountPath = driveInfo.ToString();

                    foreach (string dir in files)
                    {

                        // Matches only a folder named log directly under the drive root, by exact
                        // string comparison. For example, drive "E:\" matches "E:\log".
                        if (dir == driveInfo.ToString() + "log")
                        {
                            DirectoryInfo info = new DirectoryInfo(dir);

                            // Orders files newest first by last write time, so log text is
                            // appended from the most recent file to the oldest.
                            var dirFiles = info.GetFiles().ToList().OrderByDescending(a => a.LastWriteTimeUtc).ToList();
                            _mountPath = driveInfo.ToString();
                            foreach (FileInfo fileInfo in dirFiles)
                            {
                                if (fileInfo.Name.Contains("ui-touchscreen.log") && fileInfo.Name.Contains(".gz"))
                                {
                                    string dstPath = @"C:/ProgramData/Gardanix/Capture/UnzippedLogs/";
                                    FileStream inFile = null;
                                    // If the file cannot be opened, the error is logged and inFile
                                    // stays null, so this gzip file is skipped.
                                    try
                                    {
                                        inFile = fileInfo.OpenRead();
                                    }
                                    catch (IOException)
                                    {
                                        DebugMessage.Log(DebugMessageType.Application, "Caught IO exception reading machine logs, resetting all modules...");
                                    }
                                    string destPath = dstPath + fileInfo.Name;
                                    // Strips only the last extension. For example,
                                    // ui-touchscreen.log.1.gz becomes ui-touchscreen.log.1.
                                    destPath = destPath.Remove(destPath.Length - fileInfo.Extension.Length);

                                    if(inFile != null)
                                    {

                                        DirectoryInfo outDir = Directory.CreateDirectory(@"C:/ProgramData/Gardanix/Capture/UnzippedLogs/");
                                        // File.Create overwrites any earlier file of the same
                                        // name. Disposing the GZipStream also closes inFile.
                                        using (FileStream outFile = File.Create(destPath))
                                        {
                                            using (GZipStream gzipDecompress = new GZipStream(inFile, CompressionMode.Decompress))
                                            {

                                                gzipDecompress.CopyTo(outFile);
                                            }
                                        }
                                        // Every unpacked file whose name contains
                                        // ui-touchscreen.log is appended to the header's full
                                        // text, with complete invoked for each. Gzip files add
                                        // nothing to the on-screen text.
                                        foreach (var file in Directory.GetFiles(dstPath))
                                        {
                                            if (file.Contains("ui-touchscreen.log"))
                                            {
                                                var Lines = File.ReadAllLines(file);
                                                _systemLogHeaderViewModel.SystemLogData += String.Join(Environment.NewLine, Lines);
                                                complete.Invoke(true);
                                            }
                                        }
                                        // Attributes are reset to Normal before the recursive
                                        // delete, because Directory.Delete fails on read-only
                                        // files. The folder is created again for the next gzip
                                        // file.
                                        outDir.Attributes = FileAttributes.Normal;
                                        foreach (FileInfo file in outDir.GetFiles())
                                        {
                                            file.Attributes = FileAttributes.Normal;
                                        }
                                        outDir.Delete(true);
                                    }
                                }
                                else
                                    {
                                        if (fileInfo.Name.Contains("ui-touchscreen.log"))
                                        {
                                            try
                                            {
                                                var Lines = File.ReadAllLines(fileInfo.FullName);
                                                var bottomLines = Lines.AsEnumerable().Reverse().Take(100).ToArray();

                                                SystemLogText += String.Join(Environment.NewLine, bottomLines);
                                                _systemLogHeaderViewModel.SystemLogData += String.Join(Environment.NewLine, Lines);
                                            }
                                            catch (IOException)
                                            {
                                                DebugMessage.Log(DebugMessageType.Application, "Caught IO exception reading machine logs, resetting all modules...");
                                            }

                                            // complete is invoked even after an IOException, so
                                            // the view switches to content with whatever was read.
                                            complete.Invoke(true);
                                        }
                                    }

                                }

                            }

                        }
                    }
                }
                else
                {
                    // This is the fallback when no drive was mounted. The delegate runs when the
                    // download ends, and progress arrives through Handle. The modules are reset
                    // below only once the download has ended.
                    var downloaded = new TaskCompletionSource<bool>();
                    // The callback sets the texts. Zero records give "No Log Entries"; otherwise
                    // the last 100 lines go on screen and the full record string goes to the
                    // header. A failed download shows "Download is Incomplete." and leaves the
                    // header data as it was. Both outcomes invoke complete with true.
                    _connectionManager.DatalogAPI.GetDataLog(false, null, null, null, false, delegate (bool status)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Total Record Count: ", _connectionManager.DatalogAPI.RecordCount);
                        if (status)
                        {
                            DebugMessage.Log(DebugMessageType.Application, "Got payload.");
                            if (_connectionManager.DatalogAPI.RecordCount == 0)
                            {
                                SystemLogText = "No Log Entries";
                                _systemLogHeaderViewModel.SystemLogData = "No Log Entries";
                            }
                            else
                            {
                                SystemLogText = String.Join(Environment.NewLine, _connectionManager.DatalogAPI.dataInfo.GetLast100Lines());
                                _systemLogHeaderViewModel.SystemLogData = _connectionManager.DatalogAPI.dataInfo.GetRecordString;
                            }


                            complete.Invoke(true);
                        }
                        else
                        {
                            SystemLogText = "Download is Incomplete.";
                            complete.Invoke(true);
                        }
                        downloaded.SetResult(status);
                    });
                    // If the API never calls the callback, this await never finishes.
                    await downloaded.Task;
                }

                // Runs after either path for FILE machines, including when the mount gave no
                // drives and the datalog was downloaded instead. The reboot warning stays visible
                // until the reset callback runs.
                if (_connectionManager.MachineConfig.DebugLogMethod == "FILE")
                {
                    ModuleRebooter rebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);
                    _systemLogHeaderViewModel.RebootWarningIsVisible = true;
                    rebooter.ResetAllModules(() =>
                    {
                        _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(true));
                        _systemLogHeaderViewModel.RebootWarningIsVisible = false;
                    }, true);
                }
            }
        }
      
        private void ReadingLogs()
        {
            // The task is started without being awaited. The async lambda's own task is its
            // result, so an exception after the first await stays in that task instead of
            // reaching the thread pool.
            var thread = new Task<Task>(async () =>
            {
                DebugMessage.Log(DebugMessageType.Application, "Get Syslog with MountMass Storage");

                await StartGettingLogs(delegate (bool status)
                {
                    // The false branch would restore the waiting text, but StartGettingLogs
                    // invokes complete only with true.
                    if (status)
                    {
                        ShowReadingContent();
                    }
                    else
                    {
                        ShowWaitingText();
                    }
                });
            });
            thread.Start();
        }

        /// <summary>
        /// Receives progress from the datalog download. The setter already notifies
        /// ProgressVisibility on a change; this extra call notifies it even when the value is
        /// unchanged.
        /// </summary>
        public void Handle(DatalogDownloadProgressEvent message)
        {
            DownloadPercentComplete = message.PercentComplete;
            NotifyOfPropertyChange(() => ProgressVisibility);
        }

        /// <summary>
        /// After the constructor, these two flags are changed only here and in ShowWaitingText,
        /// always to opposite values, so exactly one of the content and the waiting text is
        /// visible.
        /// </summary>
        private void ShowReadingContent()
        {
            ScrollViewerContentIsVisible = true;
            WaitingForReadingIsVisible = false;
        }

        private void ShowWaitingText()
        {
            WaitingForReadingIsVisible = true;
            ScrollViewerContentIsVisible = false;
        }
    }
}
