/*
 * Collects debug messages into a static list of LogDataModel entries and shows them as one block
 * of text. StartLogging creates that list and hooks a static handler, so it must run before any
 * instance is activated or cleared, because Logs exists only after that call. Each DebugViewModel
 * also subscribes on its own and appends every new message to its LogsText as it arrives. Whenever
 * a view model is activated, it rebuilds LogsText from the shared list.
 */
using System.Collections.Generic;
using System.Printing;
using AutoMapper;
using Gardanix.Galileo.Library.Debugging;
using Caliburn.Micro;
using System.Windows;
using System.Text;
using System;

namespace Gardanix.Galileo.WPF.ViewModels
{
    public class DebugViewModel : Screen
    {
        private static List<LogDataModel> Logs;

        public static void StartLogging()
        {
            Logs = new List<LogDataModel>();
            DebugMessage.DebugMessageAdded += DebugMessage_DebugMessageAdded;
        }

        private string _LogsText;

        public DebugViewModel()
        {
            this.DisplayName = "Log View";
            DebugMessage.DebugMessageAdded += (LogData data) =>
            {
                LogsText = LogsText + Environment.NewLine + data.ToString();
            };
        }

        protected override void OnActivate()
        {
            ShowLogText();
            base.OnActivate();
        }
        /// <summary>
        /// Copies the message onto a new entry through the configured AutoMapper map, then
        /// overwrites Text with the message's ToString. If any step throws, that message is dropped
        /// and nothing is added.
        /// </summary>
        static void DebugMessage_DebugMessageAdded(LogData data)
        {
            try
            {
                LogDataModel Log = new LogDataModel();
                Mapper.Map(data, Log);
                Log.Text = data.ToString();
                Logs.Add(Log);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The list is static, so clearing it also empties the history that other instances rebuild
        /// on their next activation.
        /// </summary>
        public void ClearLogs()
        {
            Logs.Clear();
            LogsText = "";
        }

        private void ShowLogText()
        {
            StringBuilder logs = new StringBuilder();
            foreach (LogDataModel log in Logs)
            {
                logs.AppendLine(log.Text);
            }

            LogsText = logs.ToString();
        }

        public static StringBuilder GetLogs()
        {
            StringBuilder logs = new StringBuilder();
            foreach (LogDataModel log in Logs)
            {
                logs.AppendLine(log.Text);
            }
            return logs;
        }

        public string LogsText
        {
            get { return _LogsText; }
            set
            {
                if (_LogsText != value)
                {
                    _LogsText = value;
                    NotifyOfPropertyChange(() => LogsText);
                }
            }
        }
    }
}
