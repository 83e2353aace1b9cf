/*
 * Describes one displayed error with change-notifying Source, Message and ErrorCode, plus a fault
 * number and a flag for errors that come from the fault table poll. Two instances count as equal
 * when their Source:Message text matches, and the duplicate checks that use Any and Contains rely
 * on this.
 */
using System;
using Caliburn.Micro;

namespace Gardanix.Galileo.WPF.ViewModels.Shared
{
    public class ErrorViewModel : PropertyChangedBase
    {
        private string _Source;
        public string Source
        {
            get { return _Source; }
            set
            {
                if (_Source != value)
                {
                    _Source = value;
                    NotifyOfPropertyChange(() => Source);
                }
            }
        }

        private string _Message;
        public string Message
        {
            get { return _Message; }
            set
            {
                if (_Message != value)
                {
                    _Message = value;
                    NotifyOfPropertyChange(() => Message);
                }
            }
        }

        /// <summary>
        /// Set only for entries built from fault table polls; a later poll may remove only entries
        /// that carry this flag.
        /// </summary>
        public Boolean IsFaultPollError { get; set; }

        private string _ErrorCode;
        public string ErrorCode
        {
            get { return _ErrorCode; }
            set
            {
                if (_ErrorCode != value)
                {
                    _ErrorCode = value;
                    NotifyOfPropertyChange(() => ErrorCode);
                }
            }
        }

        private ushort _ErrorNumber;
        public ushort ErrorNumber
        {
            get { return _ErrorNumber; }
            set
            {
                if (_ErrorNumber != value)   
                {
                    _ErrorNumber = value;
                }
            }
        }


        /// <summary>
        /// Only Source and Message take part, so errors with different ErrorNumber or ErrorCode but
        /// the same text are equal. For example, Source "DashboardAPI" with Message "0x0012: Pump"
        /// compares as "DashboardAPI:0x0012: Pump".
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is ErrorViewModel)
            {
                return obj.ToString().Equals(this.ToString());
            }

            return base.Equals(obj);
        }

        public override string ToString()
        {
            return String.Format("{0}:{1}", Source, Message);
        }
    }
}
