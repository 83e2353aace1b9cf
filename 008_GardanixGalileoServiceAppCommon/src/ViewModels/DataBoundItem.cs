/*
 * Pairs a value with its display text for binding; views are told when Text changes, but replacing
 * Item raises no notification.
 */
using Caliburn.Micro;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels
{
    public class DataBoundItem<T> : PropertyChangedBase
    {
        public DataBoundItem(T item, string text)
        {
            Item = item;
            Text = text;
        }

        public T Item { get; set; }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                // Equal text is ignored, so setting the same string fires no notification.
                if (_Text != value)
                {
                    _Text = value;
                    NotifyOfPropertyChange(() => Text);
                }
            }
        }
    }
}
