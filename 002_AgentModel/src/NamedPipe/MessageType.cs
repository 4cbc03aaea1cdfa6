namespace AgentModel.NamedPipe
{
    public enum MessageType
    {
    }
}
