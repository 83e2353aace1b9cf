using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.API.Datalog
{
    public class Record
    {
        public Record() 
        {
        }

        public int RecordNumber { get; set; }
        public string RecordDataInString { get; set; }
    }

    /// <summary>
    /// Builds log entries from the character stream: 0x02 starts an entry, 0x03 ends it, and fields
    /// are separated by NUL characters.
    /// </summary>
    public class DatalogInfo
    {
        public string GetRecordString { get; set; }
        /// <summary>
        /// Static, so all instances share one buffer, and building a new DatalogInfo clears it.
        /// </summary>
        private static List<char> recordChar; //This list hold all characters parsed in from the device's bytestream. 
        private List<string> ListLogEntries; // all log entries
        private int errorPackets; //Checking the error packet.

        public DatalogInfo()
        {
            this.RecordDetails = new Dictionary<int, string>();
            recordChar = new List<char>();
            ListLogEntries = new List<string>();
            errorPackets = 0;
        }
        // This method is called every time a character is received from the device.
        public void AddChar(byte inputChar, int DelimeterType)
        {
            if (DelimeterType == 3) //Need to process the recordChar list.
                ConvertPacket(recordChar);
            else if (DelimeterType == 2) //Need to empty the recordChar list.
                recordChar = new List<char>();
            else
                recordChar.Add(Convert.ToChar(inputChar)); 
        }

        // This method splits the single log entry on the null character.
        private void ConvertPacket(List<char> bytechar)
        {
            string temp = "";
            const string FORMAT_STRING = "INDEX: 0x{0}\tTIMESTAMP: 0x{1}\t[PRIORITY]: [0x{2}]\tSOURCE: 0x{3}\tMESSAGE: {4}\r\n";

            for (int i = 0; i < bytechar.Count; i++)
            {
                temp += bytechar[i].ToString();
            }
            string[] result = temp.Split('\0');
            // For example "1A\03F\02\05\0Motor\0x" splits into 6 parts; any other count is logged
            // and discarded.
            if(result.Length == 6) // A valid entry holds 5 separators, giving 6 parts.
            {
                GetRecordString += String.Format(FORMAT_STRING,result);
                ListLogEntries.Add(String.Format(FORMAT_STRING, result)); // adding record to the list.
            }
            else
            {
                errorPackets++;
                DebugMessage.Log(DebugMessageType.Error, "Invalid log packet received, discarding");
            }
        }

        public Dictionary<int, string> RecordDetails { get; private set; }

        //Save log to local machine directory.
        public void SaveLogs(string localpath,string model, string serialnumber)
        {
			// Goes three folders up from localpath into MachineLogs\model\serial; localpath must
			// end with a separator for this to work.
			string logpath = localpath + "..\\..\\..\\\\MachineLogs\\" + model + "\\" + serialnumber;

			if (!global::System.IO.Directory.Exists(logpath)) //Check if log directory exists.
			{
				global::System.IO.Directory.CreateDirectory(logpath);
			}
			// The name has minute precision, so two saves in the same minute append to the same
			// file.
			string fullPath = logpath + "\\" + DateTime.Now.ToString("HH_mm_dd_MM_yyyy") + ".txt"; // create file name, and initial log data.

			global::System.IO.StreamWriter sw = new global::System.IO.StreamWriter(new global::System.IO.FileStream(fullPath, global::System.IO.FileMode.Append), Encoding.GetEncoding("Windows-1252"));
			try
			{
				sw.WriteLine("Log Date," + DateTime.Now.ToShortDateString());
				sw.WriteLine("Log Time," + DateTime.Now.ToShortTimeString());
				sw.WriteLine("Machine Serial Number:" + serialnumber);
				sw.WriteLine(GetRecordString);
			}
			finally
			{
				if (sw != null)
					((IDisposable)sw).Dispose();
			}
		}

        //Returns total number of log entires.
        public int TotalLogEntries()
        {
            // errorPackets counts discarded entries that were never added to the list, so
            // the list count alone is the total.
            return ListLogEntries.Count; //Errored packets are not in the list.
        }

        //Returns last 100 log entries.
        public string[] GetLast100Lines()
        {
            int counterL = 0;
            string[] Result = new string[100];
            if(ListLogEntries.Count <= 100) //if less than 100 return all
                return ListLogEntries.ToArray();
            int counterR = ListLogEntries.Count - 1; //count from the last log entry.
            while (counterL < 100)
            {
                Result[counterL] = ListLogEntries[counterR];
                counterL++; //Incrememt last 100 counter
                counterR--; //decrement record count counter
            }
            return Result;
        }
    }
}
