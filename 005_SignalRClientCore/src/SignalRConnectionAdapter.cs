/*
 * Wraps one HubConnection behind ISignalRConnection and forwards calls, properties and events to
 * it. It makes two conversions: DisposeAsync turns the library's ValueTask into a Task, and
 * InvokeAsync chooses the library call by argument count.
 */
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API.Responses.Errors;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SignalRClientCore.Interfaces;
using SignalRClientCore.Providers;
using System;
using System.Threading.Tasks;

namespace SignalRClientCore
{
    public class SignalRConnectionAdapter : ISignalRConnection
    {
        private readonly HubConnection _connection;

        public SignalRConnectionAdapter(HubConnection connection)
        {
            _connection = connection;
        }

        public string ConnectionId => _connection.ConnectionId;

        public Task StartAsync() => _connection.StartAsync();

        public Task StopAsync() => _connection.StopAsync();

        public Task DisposeAsync() => _connection.DisposeAsync().AsTask();

        /// <summary>
        /// With null or empty args it calls the plain InvokeAsync. Otherwise InvokeCoreAsync sends
        /// each array element as its own hub argument. For example, InvokeAsync("JoinGroup", id)
        /// arrives here as args [id] and is sent as one argument.
        /// </summary>
        public Task InvokeAsync(string method, params object[] args)
        {
            return args == null || args.Length == 0
                ? _connection.InvokeAsync(method)
                : _connection.InvokeCoreAsync(method, args);
        }

        /// <summary>
        /// Each On returns the library's subscription, and disposing it removes that handler. The
        /// library awaits the Func overloads and runs the Action overloads synchronously.
        /// </summary>
        public IDisposable On<T1, T2>(string method, Action<T1, T2> handler)
        {
            return _connection.On(method, handler);
        }

        public IDisposable On<T1, T2, T3>(string method, Func<T1, T2, T3, Task> handler)
        {
            return _connection.On(method, handler);
        }

        public IDisposable On<T1, T2, T3, T4>(string method, Func<T1, T2, T3, T4, Task> handler)
        {
            return _connection.On(method, handler);
        }

        public IDisposable On<T>(string method, Action<T> handler)
        {
            return _connection.On(method, handler);
        }

        public IDisposable On(string method, Action handler)
        {
            return _connection.On(method, handler);
        }

        public HubConnectionState State => _connection.State;

        /// <summary>
        /// The accessors attach handlers directly to the wrapped connection, so removing one
        /// through the adapter needs the same delegate instance.
        /// </summary>
        public event Func<Exception, Task> Closed
        {
            add { _connection.Closed += value; }
            remove { _connection.Closed -= value; }
        }

        public event Func<Exception, Task> Reconnecting
        {
            add { _connection.Reconnecting += value; }
            remove { _connection.Reconnecting -= value; }
        }

        public event Func<string, Task> Reconnected
        {
            add { _connection.Reconnected += value; }
            remove { _connection.Reconnected -= value; }
        }
    }
}
