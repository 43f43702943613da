/*
 * Message with a source string, a message type, a timestamp and an integer heart rate.
 */
namespace BELRORIA.Fit.Core.Models
{
    public class NSDMessage
    {
        public string Source { get; set; }

        public NSDMessageType MessageType { get; set; }

        public long Timestamp { get; set; }

        public int HeartRate { get; set; }
    }
}
