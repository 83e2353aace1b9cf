/*
 * Startup gate: the WPF application starts only when this process can hold a named system-wide
 * mutex; otherwise it shows a message and shuts down.
 */
using System.Threading;
using System.Windows;

namespace Gardanix.Galileo.EndOfLine.QC
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
        
        private static Mutex mutex = new Mutex(true, @"Global\{0B540DBB-ECF4-4847-A2B2-8FF425BD1B3A}");

        protected override void OnStartup(StartupEventArgs e)
        {
            // WaitOne(0) does not block. It returns true if this process already owns the mutex or
            // can acquire it now.
            if (mutex.WaitOne(0))
            {
                base.OnStartup(e);
            }
            else
            {
                MessageBox.Show("Another instance of the app is currently running, possibly in another user session. Please exit that instance before starting another one.");
                Application.Current.Shutdown();
            }
        }
    }
}
