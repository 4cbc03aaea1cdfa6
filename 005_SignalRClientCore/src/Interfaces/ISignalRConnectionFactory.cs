/*
 * Creates a hub connection for a hub URL and an access token.
 */
namespace SignalRClientCore.Interfaces
{
    public interface ISignalRConnectionFactory
    {
        ISignalRConnection Create(string url, string token);
    }
}
