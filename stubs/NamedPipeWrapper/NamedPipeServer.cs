// STAND-IN: replacement for the NamedPipeWrapper package's server (not served here), over System.IO.Pipes.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    /// <summary>Accepts any number of clients on one pipe name; each connection is named "Client N".</summary>
    public class NamedPipeServer<T> where T : class
    {
        public event ConnectionEventHandler<T, T> ClientConnected;
        public event ConnectionEventHandler<T, T> ClientDisconnected;
        public event ConnectionMessageEventHandler<T, T> ClientMessage;
        public event PipeExceptionEventHandler Error;

        private readonly string _pipeName;
        private readonly List<NamedPipeConnection<T, T>> _connections = new List<NamedPipeConnection<T, T>>();
        private volatile bool _running;
        private int _nextId;

        public NamedPipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            _running = true;
            new Thread(ListenLoop) { IsBackground = true, Name = "NamedPipeServer " + _pipeName }.Start();
        }

        public void Stop()
        {
            _running = false;
            lock (_connections)
            {
                foreach (var connection in _connections.ToArray())
                    connection.Close();
            }
            // A client that connects and leaves wakes the listener blocked in WaitForConnection.
            try
            {
                using var wake = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
                wake.Connect(500);
            }
            catch { }
        }

        public void PushMessage(T message, string clientName)
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                    if (connection.Name == clientName)
                        connection.PushMessage(message);
            }
        }

        private void ListenLoop()
        {
            while (_running)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                    stream.WaitForConnection();
                    if (!_running)
                    {
                        stream.Dispose();
                        break;
                    }
                    var connection = new NamedPipeConnection<T, T>("Client " + Interlocked.Increment(ref _nextId), stream);
                    connection.ReceiveMessage += (c, m) => ClientMessage?.Invoke(c, m);
                    connection.Error += e => Error?.Invoke(e);
                    connection.Disconnected += c =>
                    {
                        lock (_connections) _connections.Remove(c);
                        ClientDisconnected?.Invoke(c);
                    };
                    lock (_connections) _connections.Add(connection);
                    ClientConnected?.Invoke(connection);
                    connection.Open();
                }
                catch (Exception ex)
                {
                    stream?.Dispose();
                    if (!_running)
                        break;
                    Error?.Invoke(ex);
                    Thread.Sleep(200);
                }
            }
        }
    }
}
