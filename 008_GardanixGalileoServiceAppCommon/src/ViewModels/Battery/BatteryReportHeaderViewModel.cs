/*
 * Holds the CSV text of each battery report section and writes it to disk. SaveBatteryReport
 * writes the combined block to one file the user picks. SaveAllBatteryReport writes the four
 * section blocks to separate files in a chosen folder. Each file starts with the current date, the
 * time and a "Parameter,Value" header, followed by the block text as given. The blocks and serial
 * number are set through the properties, and RefreshData asks the BatteryViewModel given to the
 * constructor to reread and redisplay on a background task.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Gardanix.Galileo.Library.Debugging;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    public class BatteryReportHeaderViewModel : PropertyChangedBase
    {
        private BatteryViewModel _batteryViewModel;
        private string _CSVstringPackStatusDataFormat;
        private string _CSVstringPackIDDataFormat;
        private string _CSVstringUsageDataFormat;
        private string _CSVstringCycleLogDataFormat;
        private string _CSVstringDataFormat;
        private bool _BatteryReportIsVisible;
        private bool _RefreshIsVisible;
        /// <summary>
        /// Used as the suggested file name and as the prefix of each SaveAllBatteryReport file;
        /// when null it concatenates as empty, giving names like "_batteryUsage.csv".
        /// </summary>
        private string _serialnumber;

        public BatteryReportHeaderViewModel(BatteryViewModel batteryModel)
        {
            // Only the combined block starts empty; the four section blocks start null, and
            // WriteLine of a null string writes just a line break.
            _CSVstringDataFormat = "";
            this._batteryViewModel = batteryModel;
        }

        public void SaveBatteryReport()
        {
            // The WPF dialog's ShowDialog returns bool?, so the == true test treats both cancel
            // and null as no save.
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.FileName = _serialnumber;
            saveFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";

            if (saveFileDialog.ShowDialog() == true)
            {
                // append is false, so an existing file is overwritten, unlike the section files
                // below.
                using (StreamWriter outputFile = new StreamWriter(saveFileDialog.FileName, false, Encoding.GetEncoding("Windows-1252")))
                {
                    // DateTime.Now is read separately for the date and the time, and each is
                    // formatted by the current culture.
                    outputFile.WriteLine("Test Date," + DateTime.Now.ToShortDateString());
                    outputFile.WriteLine("Test Time," + DateTime.Now.ToShortTimeString());
                    outputFile.WriteLine("Parameter,Value");
                    // A block whose lines already end in a newline leaves a blank line at the end
                    // of the file, since WriteLine adds another.
                    outputFile.WriteLine(_CSVstringDataFormat);

                }
            }
        }

        /// <summary>
        /// Returns at once, and the work, including ShowReadingUI, runs on a thread pool task.
        /// NotShowReadingUI and DisplayData run only when the refresh callback reports true; on
        /// false neither is called.
        /// </summary>
        public void RefreshData()
        {
            Task.Run(() =>
            {
                _batteryViewModel.ShowReadingUI();
                _batteryViewModel.RefreshSettings((status) =>
                {
                    if (status == true)
                    {
                        _batteryViewModel.NotShowReadingUI();
                        _batteryViewModel.DisplayData();
                    }
                });
            });
        }

        /// <summary>
        /// Writes one file per section into the chosen folder, named after the serial plus a
        /// suffix, e.g. "ABC_batteryPackStatus.csv" for serial "ABC". FileMode.Append creates a
        /// missing file and appends to an existing one, so saving twice adds a second dated block
        /// to each file.
        /// </summary>
        public void SaveAllBatteryReport()
        {
            try
            {
                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                folderBrowserDialog.Description = "Battery Report";

                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {

                    string path = folderBrowserDialog.SelectedPath;
                    // Each writer is disposed before the next file opens, so a failure on a later
                    // file leaves the earlier files fully written.
                    using (StreamWriter outputFileBatteryPackStatus = new StreamWriter(new FileStream(path + "\\" + _serialnumber + "_batteryPackStatus.csv", FileMode.Append), Encoding.GetEncoding("Windows-1252")))
                    {
                        outputFileBatteryPackStatus.WriteLine("Test Date," + DateTime.Now.ToShortDateString());
                        outputFileBatteryPackStatus.WriteLine("Test Time," + DateTime.Now.ToShortTimeString());
                        outputFileBatteryPackStatus.WriteLine("Parameter,Value");
                        outputFileBatteryPackStatus.WriteLine(_CSVstringPackStatusDataFormat);
                    }

                    using (StreamWriter outputFileBatteryPackID = new StreamWriter(new FileStream(path + "\\" + _serialnumber + "_batteryPackID.csv", FileMode.Append), Encoding.GetEncoding("Windows-1252")))
                    {
                        outputFileBatteryPackID.WriteLine("Test Date," + DateTime.Now.ToShortDateString());
                        outputFileBatteryPackID.WriteLine("Test Time," + DateTime.Now.ToShortTimeString());
                        outputFileBatteryPackID.WriteLine("Parameter,Value");
                        outputFileBatteryPackID.WriteLine(_CSVstringPackIDDataFormat);
                    }

                    using (StreamWriter outputFileBatteryUsage = new StreamWriter(new FileStream(path + "\\" + _serialnumber + "_batteryUsage.csv", FileMode.Append), Encoding.GetEncoding("Windows-1252")))
                    {
                        outputFileBatteryUsage.WriteLine("Test Date," + DateTime.Now.ToShortDateString());
                        outputFileBatteryUsage.WriteLine("Test Time," + DateTime.Now.ToShortTimeString());
                        outputFileBatteryUsage.WriteLine("Parameter,Value");
                        outputFileBatteryUsage.WriteLine(_CSVstringUsageDataFormat);
                    }

                    using (StreamWriter outputFileBatteryCycleLog = new StreamWriter(new FileStream(path + "\\" + _serialnumber + "_batteryCycleLog.csv", FileMode.Append), Encoding.GetEncoding("Windows-1252")))
                    {
                        outputFileBatteryCycleLog.WriteLine("Test Date," + DateTime.Now.ToShortDateString());
                        outputFileBatteryCycleLog.WriteLine("Test Time," + DateTime.Now.ToShortTimeString());
                        outputFileBatteryCycleLog.WriteLine("Parameter,Value");
                        outputFileBatteryCycleLog.WriteLine(_CSVstringCycleLogDataFormat);
                    }

                }
            }
            catch (Exception ae)
            {
                // Failures are logged and shown to the user. The remaining files are not
                // attempted.
                DebugMessage.Log(DebugMessageType.Info, string.Format("Unable to write a file" + ae.Message));
                MessageBox.Show("Unable to write a file: " + ae.Message);
            }


        }

        /// <summary>
        /// The four section blocks are read only by SaveAllBatteryReport, which writes each one
        /// verbatim after the header lines.
        /// </summary>
        public string CSVstringPackStatusDataFormat
        {
            get
            {
                return _CSVstringPackStatusDataFormat;
            }
            set
            {
                if (_CSVstringPackStatusDataFormat != value)
                {
                    _CSVstringPackStatusDataFormat = value;
                    NotifyOfPropertyChange(() => CSVstringPackStatusDataFormat);
                }
            }
        }

        public string CSVstringPackIDDataFormat
        {
            get
            {
                return _CSVstringPackIDDataFormat;
            }
            set
            {
                if (_CSVstringPackIDDataFormat != value)
                {
                    _CSVstringPackIDDataFormat = value;
                    NotifyOfPropertyChange(() => CSVstringPackIDDataFormat);
                }
            }
        }

        public string CSVstringUsageDataFormat
        {
            get
            {
                return _CSVstringUsageDataFormat;
            }
            set
            {
                if (_CSVstringUsageDataFormat != value)
                {
                    _CSVstringUsageDataFormat = value;
                    NotifyOfPropertyChange(() => CSVstringUsageDataFormat);
                }
            }
        }

        public string CSVstringCycleLogDataFormat
        {
            get
            {
                return _CSVstringCycleLogDataFormat;
            }
            set
            {
                if (_CSVstringCycleLogDataFormat != value)
                {
                    _CSVstringCycleLogDataFormat = value;
                    NotifyOfPropertyChange(() => CSVstringCycleLogDataFormat);
                }
            }
        }


        /// <summary>
        /// Read only by SaveBatteryReport.
        /// </summary>
        public string CSVstringDataFormat
        {
            get
            {
                return _CSVstringDataFormat;
            }
            set
            {
                if (_CSVstringDataFormat != value)
                {
                    _CSVstringDataFormat = value;
                    NotifyOfPropertyChange(() => CSVstringDataFormat);
                }
            }
        }

        /// <summary>
        /// Not read inside this class, and it takes effect only through change notification to
        /// whatever binds it.
        /// </summary>
        public bool BatteryReportIsVisible
        {
            get
            {
                return _BatteryReportIsVisible;
            }
            set
            {
                if (_BatteryReportIsVisible != value)
                {
                    _BatteryReportIsVisible = value;
                    NotifyOfPropertyChange(() => BatteryReportIsVisible);
                }
            }
        }

        public bool RefreshIsVisible
        {
            get
            {
                return _RefreshIsVisible;
            }
            set
            {
                if (_RefreshIsVisible != value)
                {
                    _RefreshIsVisible = value;
                    NotifyOfPropertyChange(() => RefreshIsVisible);
                }
            }
        }

        /// <summary>
        /// A new value changes file names only for saves started afterwards.
        /// </summary>
        public string serialnumber
        {
            get
            {
                return _serialnumber;
            }
            set
            {
                if (_serialnumber != value)
                {
                    _serialnumber = value;
                    NotifyOfPropertyChange(() => serialnumber);
                }
            }
        }
    }
}
