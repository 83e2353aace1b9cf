/*
 * Declares the delegate shape for a byte response plus status.
 */
namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class UploadingHourSelectedEndpoint
    {
        delegate void SetResponse(byte[] bytes, bool status);
    }
}
