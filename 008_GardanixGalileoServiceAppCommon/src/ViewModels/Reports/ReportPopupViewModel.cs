/*
 * Holds a report popup's name and content, raising Caliburn.Micro change notifications when either
 * changes so bound views refresh.
 */
using Caliburn.Micro;
using System.Windows;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    public class ReportPopupViewModel : PropertyChangedBase
    {
        private string _ReportName;
        public ReportPopupViewModel(string name, object content)
        {
            ReportName = name;
            Content = content;
            // Auto-printing is on by default; AutoPrint is a plain property, so later changes to
            // it raise no notification.
            AutoPrint = true;
        }

        public string ReportName
        {
            get { return _ReportName; }
            set
            {
                if(_ReportName != value)
                {
                    _ReportName = value;
                    NotifyOfPropertyChange(() => ReportName);
                }
            }
        }

        private object _Content;
        public object Content
        {
            get { return _Content; }
            set
            {
                // Compares object references, so a different but equal object still notifies.
                if(_Content != value)
                {
                    _Content = value;
                    NotifyOfPropertyChange(() => Content);
                }
            }
        }

        public bool AutoPrint { get; set; }
    }
}
