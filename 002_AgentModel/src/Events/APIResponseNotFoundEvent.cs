/*
 * Carries a not-found API endpoint, with a default message when none is given.
 */
namespace AgentModel.Events
{
    public class APIResponseNotFoundEvent
    {
        public string Endpoint { get; set; }
        public string Message { get; set; }

        public APIResponseNotFoundEvent(string endpoint, string message = null)
        {
            Endpoint = endpoint;
            Message = message ?? "API not found (404)";
        }
    }
}
