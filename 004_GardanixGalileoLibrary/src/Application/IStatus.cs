/*
 * Observable status telling which MainAreaContent it describes and whether Continue is shown.
 */
using System.ComponentModel;

namespace Gardanix.Galileo.Library.Application
{
    public interface IStatus : INotifyPropertyChanged
    {
        MainAreaContent Kind { get; }
        bool ContinueIsVisible { get; }
    }
}
