// STAND-IN: replacement for the NamedPipeWrapper package's client (not served here), over System.IO.Pipes.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    /// <summary>Connects to a server's pipe (waiting until it is there); messages pushed before that are sent once connected.</summary>
    public class NamedPipeClient<T> where T : class
    {
        public event ConnectionMessageEventHandler<T, T> ServerMessage;
        public event ConnectionEventHandler<T, T> Disconnected;
        public event PipeExceptionEventHandler Error;

        private readonly string _pipeName;
        private readonly string _serverName;
        private readonly Queue<T> _pending = new Queue<T>();
        private NamedPipeConnection<T, T> _connection;
        private volatile bool _running;

        public NamedPipeClient(string pipeName, string serverName)
        {
            _pipeName = pipeName;
            _serverName = serverName;
        }

        public void Start()
        {
            _running = true;
            new Thread(Connect) { IsBackground = true, Name = "NamedPipeClient " + _pipeName }.Start();
        }

        public void Stop()
        {
            _running = false;
            _connection?.Close();
        }

        public void PushMessage(T message)
        {
            lock (_pending)
            {
                if (_connection != null)
                    _connection.PushMessage(message);
                else
                    _pending.Enqueue(message);
            }
        }

        private void Connect()
        {
            while (_running)
            {
                var stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut);
                try
                {
                    stream.Connect(1000);
                }
                catch (TimeoutException)
                {
                    stream.Dispose();
                    continue;
                }
                catch (Exception ex)
                {
                    stream.Dispose();
                    Error?.Invoke(ex);
                    Thread.Sleep(1000);
                    continue;
                }
                var connection = new NamedPipeConnection<T, T>(_pipeName, stream);
                connection.ReceiveMessage += (c, m) => ServerMessage?.Invoke(c, m);
                connection.Error += e => Error?.Invoke(e);
                connection.Disconnected += c => Disconnected?.Invoke(c);
                lock (_pending)
                {
                    _connection = connection;
                    while (_pending.Count > 0)
                        connection.PushMessage(_pending.Dequeue());
                }
                connection.Open();
                if (!_running)
                    connection.Close();
                return;
            }
        }
    }
}
