/*
 * Reports license status as validity and offline flags, plus a message.
 */
namespace AgentModel.Events
{
    public class LicenseStatusChangedEvent
    {
        public bool IsValid { get; set; }
        public bool IsOffline { get; set; }
        public string Message { get; set; }
    }
}
