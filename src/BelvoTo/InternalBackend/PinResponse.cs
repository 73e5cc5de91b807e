/*
 * Holds a training session id and a space id from a response.
 */
namespace BelvoTo.InternalBackend {
    public class PinResponse {
        public string trainingSessionId { get; set; }
        public string spaceId { get; set; }
    }
}
