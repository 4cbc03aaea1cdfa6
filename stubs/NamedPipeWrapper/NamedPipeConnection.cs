// STAND-IN: replacement for the NamedPipeWrapper package (not served here), written from its callers
// (008_PipeDummyClient, 004's ReqTemplateNamedPipeServer) over System.IO.Pipes. Each message travels as one
// frame: a 4-byte little-endian length, then the payload (a string as UTF-8, any other T as JSON).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace NamedPipeWrapper
{
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection)
        where TRead : class where TWrite : class;

    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
        where TRead : class where TWrite : class;

    public delegate void PipeExceptionEventHandler(Exception exception);

    /// <summary>One end of a pipe: reads frames on one thread and writes queued frames on another.</summary>
    public class NamedPipeConnection<TRead, TWrite> where TRead : class where TWrite : class
    {
        public string Name { get; }

        internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;
        internal event ConnectionEventHandler<TRead, TWrite> Disconnected;
        internal event PipeExceptionEventHandler Error;

        private readonly PipeStream _stream;
        private readonly BlockingCollection<TWrite> _outgoing = new BlockingCollection<TWrite>();
        private int _closed;

        internal NamedPipeConnection(string name, PipeStream stream)
        {
            Name = name;
            _stream = stream;
        }

        internal void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = Name + " reader" }.Start();
            new Thread(WriteLoop) { IsBackground = true, Name = Name + " writer" }.Start();
        }

        internal void PushMessage(TWrite message)
        {
            if (!_outgoing.IsAddingCompleted)
                _outgoing.Add(message);
        }

        internal void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            _outgoing.CompleteAdding();
            try { _stream.Dispose(); } catch { }
            Disconnected?.Invoke(this);
        }

        private void ReadLoop()
        {
            try
            {
                byte[] frame;
                while ((frame = PipeFrames.Read(_stream)) != null)
                    ReceiveMessage?.Invoke(this, PipeFrames.Deserialize<TRead>(frame));
            }
            catch (Exception ex)
            {
                if (_closed == 0)
                    Error?.Invoke(ex);
            }
            Close();
        }

        private void WriteLoop()
        {
            try
            {
                foreach (var message in _outgoing.GetConsumingEnumerable())
                    PipeFrames.Write(_stream, PipeFrames.Serialize(message));
            }
            catch (Exception ex)
            {
                if (_closed == 0)
                    Error?.Invoke(ex);
                Close();
            }
        }
    }

    internal static class PipeFrames
    {
        internal static byte[] Serialize<T>(T message)
        {
            if (message is string text)
                return Encoding.UTF8.GetBytes(text);
            using var ms = new MemoryStream();
            new DataContractJsonSerializer(typeof(T)).WriteObject(ms, message);
            return ms.ToArray();
        }

        internal static T Deserialize<T>(byte[] payload) where T : class
        {
            if (typeof(T) == typeof(string))
                return (T)(object)Encoding.UTF8.GetString(payload);
            using var ms = new MemoryStream(payload);
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        internal static void Write(Stream stream, byte[] payload)
        {
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        /// <summary>A whole frame, or null when the other end has closed the pipe.</summary>
        internal static byte[] Read(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            return header == null ? null : ReadExactly(stream, BitConverter.ToInt32(header, 0));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            return buffer;
        }
    }
}
