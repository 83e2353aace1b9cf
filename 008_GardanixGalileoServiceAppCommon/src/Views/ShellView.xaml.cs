/*
 * Hosts the main window and connects it to USB device notifications, raw keyboard input and the
 * debug log window. Once the window handle exists, USB notifications and raw input are registered
 * on it. Keystrokes from devices whose names contain either of two IDs are collected in a buffer,
 * which is published as a BarcodeInputEvent on Enter. The log command and OnClosed share a static
 * DebugViewModel, so an open log window closes with the shell.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Caliburn.Micro;
using Gardanix.Galileo.USB;
using Gardanix.Galileo.WPF.Events;
using Gardanix.Galileo.WPF.ViewModels;
using Gardanix.Galileo.WPF.Views;
using HidVidFilter_dll;

namespace Gardanix.Galileo.ServiceApp.Common.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView
    {
        StringBuilder buffer = new StringBuilder();
        private RawInput _rawinput = null;
        private static DebugViewModel _debugViewModel;

        public ShellView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This runs on SourceInitialized because the Win32 handle exists only from then on. The
        /// hook routes this window's messages to USBManager so it receives the HID notifications
        /// registered just before.
        /// </summary>
        protected void Window_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            USBManager.RegisterHidNotification(windowHandle);
            System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(windowHandle); 
            source.AddHook(USBManager.WindowProc);

            _rawinput = new RawInput(windowHandle);
            // False lets keystrokes be captured even when this window is not the topmost one.
            _rawinput.CaptureOnlyIfTopMostWindow = false;
            _rawinput.AddMessageFilter();
            _rawinput.KeyPressed += OnKeyPressed;

            InputBindings.Add(new KeyBinding(new ShowLogWindowCommand(), new KeyGesture(Key.D, ModifierKeys.Control)));
            InputBindings.Add(new KeyBinding(new ShowLogWindowCommand(), new KeyGesture(Key.L, ModifierKeys.Control)));
            DebugViewModel.StartLogging();
        }

        public class ShowLogWindowCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                // At most one log window is shown, so a second press while one is open does
                // nothing.
                var windowCount = Application.Current.Windows.OfType<DebugView>().Count();

                if (windowCount != 0)
                {
                    return;
                }

                _debugViewModel = new DebugViewModel();
                new WindowManager().ShowWindow(_debugViewModel);
            }
        }

        void OnKeyPressed(object sender, InputEventArg e)
        {
            // Keystrokes from any other keyboard are ignored, so ordinary typing never reaches the
            // buffer.
            if (!e.KeyPressEvent.DeviceName.Contains("VID_05E0") && !e.KeyPressEvent.DeviceName.Contains("VID&00010008"))
            {
                return;
            }

            if (e.KeyPressEvent.KeyPressState == "MAKE") // Only do something on key down
            {
                // Enter ends an entry: the buffer is published and then cleared. For example, M,
                // J, 1, 2 then Enter publishes "12". An Enter with an empty buffer publishes
                // nothing.
                if(e.KeyPressEvent.VKey == (int)RawKeyboard.VirtualKeys.VK_RETURN)
                {
                    if (buffer.Length > 0)
                    {
                        var value = buffer.ToString();
                        buffer.Clear();

                        if (value.StartsWith("MJ"))
                        {
                            value = value.Remove(0, 2);   //remove MJ prefix
                        }
                        IoC.Get<IEventAggregator>().PublishOnCurrentThread(new BarcodeInputEvent { Text = value });
                    }
                }
                else if (e.KeyPressEvent.Character != default(char))
                {
                    // Only key-down events reach this point, so each key adds its character once,
                    // and keys with no character add nothing.
                    buffer.Append(e.KeyPressEvent.Character);
                }
            }

        }

        protected override void OnClosed(EventArgs e)
        {
            _debugViewModel?.TryClose();
            base.OnClosed(e);
        }
    }
}
