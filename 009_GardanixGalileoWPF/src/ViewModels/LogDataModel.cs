/*
 * Holds one log entry: its message type, its display text and a visibility flag. Each setter
 * stores a value only when it differs from the current one and raises no change notification, so a
 * bound view does not see later edits.
 */
using Gardanix.Galileo.Library.Debugging;
using Caliburn.Micro;
using System.Windows;

namespace Gardanix.Galileo.WPF.ViewModels
{
    public class LogDataModel : PropertyChangedBase
    {
        private DebugMessageType _Type;
        public DebugMessageType Type
        {
            get { return _Type; }
            set
            {
                if (_Type != value)
                {
                    _Type = value;
                }
            }
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                if (_Text != value)
                {
                    _Text = value;
                }
            }
        }

        private bool _Visible;
        public bool Visible
        {
            get { return _Visible; }
            set
            {
                if (_Visible != value)
                {
                    _Visible = value;
                }
            }
        }
    }
}
