/*
 * Abstracts the parts of a SignalR hub connection that the client service uses: start, stop,
 * dispose, method invocation, handler registration, state and reconnect events. This lets the
 * service work against any implementation handed out by the factory.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace SignalRClientCore.Interfaces
{
    public interface ISignalRConnection
    {
        string ConnectionId { get; }

        Task StartAsync();
        Task StopAsync();
        Task DisposeAsync();

        Task InvokeAsync(string method, params object[] args);

        IDisposable On<T1, T2>(string method, Action<T1, T2> handler);
        IDisposable On<T1, T2, T3>(string method, Func<T1, T2, T3, Task> handler);
        IDisposable On<T1, T2, T3, T4>(string method, Func<T1, T2, T3, T4, Task> handler);
        IDisposable On<T>(string method, Action<T> handler);
        IDisposable On(string method, Action handler);

        HubConnectionState State { get; }

        event Func<Exception, Task> Closed;
        event Func<Exception, Task> Reconnecting;
        event Func<string, Task> Reconnected;
    }
}
