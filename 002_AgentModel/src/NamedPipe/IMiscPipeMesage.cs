/*
 * Pairs a MessageType and a connection name with a string payload.
 */
namespace AgentModel.NamedPipe
{
    public class IMiscPipeMesage
    {
        public MessageType MessageType { get; set; }
        public string ConnectionName { get; set; }
        public string PayLoad { get; set; }
    }
}
