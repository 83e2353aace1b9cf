/*
 * Holds one display row: a label, an element name and a value of any type, each raising
 * Caliburn.Micro change notification only when it changes. ItemHandler gathers such rows in a
 * plain list.
 */
using Caliburn.Micro;
using System.Collections.Generic;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    public class BatteryModuleViewModel : PropertyChangedBase
    {
        private string _DisplayName;
        private string _Name;
        private object _Value;

        public BatteryModuleViewModel(string displayname, string elementName, object valueSource)
        {
            Name = elementName;
            Value = valueSource;
            DisplayName = displayname;
        }

        public string DisplayName
        {
            get { return _DisplayName; }
            set
            {
                if (_DisplayName != value)
                {
                    _DisplayName = value;
                    NotifyOfPropertyChange(() => DisplayName);
                }
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }

        public object Value
        {
            get { return _Value; }
            set
            {
                // Value is typed object, so != compares references: two separately boxed equal
                // numbers count as a change and notify, while mutating the same object does not.
                if (_Value != value)
                {
                    _Value = value;
                    NotifyOfPropertyChange(() => Value);
                }
            }
        }

        /// <summary>
        /// Raises the Value notification without assigning, so bindings re-read a value whose
        /// object reference has not changed.
        /// </summary>
        public void updateValue()
        {
            NotifyOfPropertyChange(() => Value);
        }
    }

    public class ItemHandler
    {
        public ItemHandler()
        {
            Items = new List<BatteryModuleViewModel>();
        }

        /// <summary>
        /// The list instance is fixed after construction, but callers can still add to it or clear
        /// it through this reference.
        /// </summary>
        public List<BatteryModuleViewModel> Items { get; private set; }

        public void Add(BatteryModuleViewModel item)
        {
            Items.Add(item);
        }
    }
}
