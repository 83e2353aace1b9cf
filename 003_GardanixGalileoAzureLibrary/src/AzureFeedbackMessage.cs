/*
 * Plain string holders for feedback: ReceiveFeedbackMessage wraps a data string, and BodyData
 * pairs a status and message with MetaData carrying an id and a timestamp.
 */
namespace Gardanix.Galileo.Azure.Library
{
    public class ReceiveFeedbackMessage
    {
        public string data { get; set; }
    }

    public class BodyData
    {
        public string status { get; set; }
        public string message { get; set; }
        public MetaData metadata { get; set; }
    }

    public class MetaData
    {
        public string message_UUID { get; set; }
        public string timestamp { get; set; }
    }

}
