/*
 * Immutable pair of a message type code and its text payload as received. ToString renders the
 * type, a spaced dash, then the payload.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Models
{
    public class ReceivedMessage
    {
        public string Type { get; private set; }

        public string Payload { get; private set; }

        public ReceivedMessage(string type, string payload)
        {
            this.Type = type;
            this.Payload = payload;
        }

        public override string ToString()
        {
            return string.Format("{0} - {1}", this.Type, this.Payload);
        }
    }
}
