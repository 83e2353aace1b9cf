/*
 * Bindable main-menu entry holding a title, a MainAreaContent target, an icon resource key, a
 * database flag and an optional predicate over USBConnectionManager. IsVisible and IsHighlighted
 * raise change notifications through Caliburn.Micro's PropertyChangedBase only when their value
 * actually changes. BorderHighlight is computed from IsHighlighted.
 */
using Caliburn.Micro;
using System;
using System.Windows.Media;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.Providers
{
    /// <summary>
    /// MainMenuItem relates a visual element in the main menu to a piece of content, tries to find a title, and defines requirements for the item.  It can also wrap the visual element 
    /// with a mechanism to emphasize the item.
    /// </summary>
    public class MainMenuItem : PropertyChangedBase
    {
        /// <summary>
        /// Defaults are visible, no database and no machine predicate; MainMenuConfigurator passes
        /// all six arguments explicitly.
        /// </summary>
        public MainMenuItem(string text, MainAreaContent content, string iconResourceKey, bool visibleByDefault = true, bool requiresDatabase = false, Func<USBConnectionManager, bool> machineRequirement = null)
        {
            Text = text;
            MainAreaContent = content;
            IsVisible = visibleByDefault;
            RequiresDatabase = requiresDatabase;
            MachineRequirement = machineRequirement;
            IconResourceKey = iconResourceKey;
        }

        public bool RequiresDatabase { get; set; }
        public Func<USBConnectionManager, bool> MachineRequirement { get; set; }
        public MainAreaContent MainAreaContent { get; set; }
        public string Text { get; set; }
        public string IconResourceKey { get; set; }

        private bool _IsVisible;
        public bool IsVisible
        {
            get { return _IsVisible; }
            set
            {
                // Assigning the current value raises no PropertyChanged.
                if (_IsVisible != value)
                {
                    _IsVisible = value;
                    NotifyOfPropertyChange(() => IsVisible);
                }
            }
        }

        private bool _IsHighlighted;
        public bool IsHighlighted
        {
            get { return _IsHighlighted; }
            set
            {
                if (_IsHighlighted != value)
                {
                    _IsHighlighted = value;
                    NotifyOfPropertyChange(() => IsHighlighted);
                    // BorderHighlight has no backing field, so it must be announced here for
                    // bindings to read it again.
                    NotifyOfPropertyChange(() => BorderHighlight);
                }
            }
        }

        public Brush BorderHighlight
        {
            get
            {
                if (!IsHighlighted)
                {
                    // Fully transparent (alpha 0) when not highlighted and opaque yellow
                    // (255,255,0) when highlighted; every read creates a new brush.
                    return new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                }
                else
                {
                    return new SolidColorBrush(Color.FromRgb(255, 255, 0));
                }
            }
        }
    }
}
