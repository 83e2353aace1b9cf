// Stand-in for Caliburn.Micro 2.x Execute: runs actions on the UI thread through an executor
// that the platform sets (the WPF dispatcher); with none set, the action runs on the calling thread.
using System;

namespace Caliburn.Micro
{
    public static class Execute
    {
        private static Action<System.Action> _executor = action => action();

        public static bool InDesignMode { get; set; }

        public static void SetUIThreadMarshaller(Action<System.Action> marshaller)
        {
            _executor = marshaller ?? (action => action());
        }

        public static void OnUIThread(this System.Action action)
        {
            _executor(action);
        }
    }
}
