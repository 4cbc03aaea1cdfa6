/*
 * Carries the endpoint whose server URL is invalid; a null message falls back to fixed default
 * text.
 */
namespace AgentModel.Events
{
    public class InvalidUrlDetectedEvent
    {
        public string Endpoint { get; set; }
        public string Message { get; set; }

        public InvalidUrlDetectedEvent(string endpoint, string message = null)
        {
            Endpoint = endpoint;
            Message = message ?? "Invalid API server url";
        }
    }
}
