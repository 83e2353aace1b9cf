/*
 * Payload-free IEvent published by UploadHourPopUpViewModel.Close; the type is the message.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class UploadHourPopUpCloseEvent : IEvent
    {
        public UploadHourPopUpCloseEvent()
        {
        }
    }
}
