/*
 * Payload-free IEvent published by UploadHourPopUpViewModel.Valid; the type is the message.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class UploadHourPopUpValidEvent : IEvent
    {
        public UploadHourPopUpValidEvent()
        {
        }
    }
}
