/*
 * Immutable pair of a response type code and its text payload; the codes are listed in
 * ResponseMessageType.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Models
{
    public class ResponseMessage
    {
        public string Type { get; private set; }

        public string Payload { get; private set; }

        public ResponseMessage(string type, string payload)
        {
            this.Type = type;
            this.Payload = payload;
        }
    }
}
