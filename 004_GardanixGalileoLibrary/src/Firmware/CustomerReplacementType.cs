/*
 * Byte-backed codes; zero means not replaceable, and the others name the replaceable content kind.
 */
namespace Gardanix.Galileo.Library.Firmware
{
    public enum CustomerReplacementType : byte
    {
        NotReplaceable = 0,
        SplashImage = 1,
        VideoArchive = 2,
        ImageArchive = 3
    }
}
