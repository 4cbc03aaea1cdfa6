/*
 * Reports an authentication token status change as an offline flag and message.
 */
namespace AgentModel.Events
{
    public class AuthenticationTokenStatusChangedEvent
    {
        public bool IsOffline { get; set; }
        public string Message { get; set; }
    }
}
