// Stand-in for Caliburn.Micro 2.x PlatformProvider: the current platform's services, of which the
// callers use only the design-mode flag; the default provider reads Execute.InDesignMode.
namespace Caliburn.Micro
{
    public interface IPlatformProvider
    {
        bool InDesignMode { get; }
    }

    public class DefaultPlatformProvider : IPlatformProvider
    {
        public bool InDesignMode => Execute.InDesignMode;
    }

    public static class PlatformProvider
    {
        public static IPlatformProvider Current { get; set; } = new DefaultPlatformProvider();
    }
}
