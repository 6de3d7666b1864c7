// Stands in for the Windows Runtime on machines without it: a stream socket over TCP, and the
// DataReader and DataWriter that frame bytes over it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Windows.Foundation;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName) { CanonicalName = hostName; }
        public string CanonicalName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { PlainSocket = 0, BluetoothEncryptionAllowNullAuthentication = 3, BluetoothEncryptionWithAuthentication = 4 }

    /// <summary>A TCP connection to the host and port a service names; the protection level is not applied.</summary>
    public sealed class StreamSocket : IDisposable
    {
        readonly TcpClient client = new TcpClient();
        public Stream InputStream => client.GetStream();
        public Stream OutputStream => client.GetStream();
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel) =>
            AsyncInfo.Run(token => client.ConnectAsync(remoteHostName.CanonicalName, int.Parse(remoteServiceName)));
        public void Dispose() => client.Close();
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None = 0, Partial = 1, ReadAhead = 2 }

    public sealed class DataReader : IDisposable
    {
        Stream stream;
        readonly List<byte> loaded = new List<byte>();
        public DataReader(Stream inputStream) { stream = inputStream; }
        public InputStreamOptions InputStreamOptions { get; set; }
        /// <summary>
        /// Reads up to count bytes into the buffer and gives how many came; with Partial it returns
        /// as soon as some arrive. 0 means the stream ended.
        /// </summary>
        public IAsyncOperation<uint> LoadAsync(uint count) => AsyncInfo.Run(async token =>
        {
            var chunk = new byte[count]; int total = 0, read;
            while (total < count && (read = await stream.ReadAsync(chunk, total, (int)count - total, token)) > 0) { total += read; if (InputStreamOptions == InputStreamOptions.Partial) break; }
            lock (loaded) for (int i = 0; i < total; i++) loaded.Add(chunk[i]);
            return (uint)total;
        });
        public void ReadBytes(byte[] value)
        {
            lock (loaded)
            {
                if (value.Length > loaded.Count) throw new InvalidOperationException("The buffer holds fewer bytes than asked for.");
                loaded.CopyTo(0, value, 0, value.Length); loaded.RemoveRange(0, value.Length);
            }
        }
        /// <summary>Unlinks the stream so that Dispose leaves it open.</summary>
        public Stream DetachStream() { var detached = stream; stream = null; return detached; }
        public void Dispose() { stream?.Dispose(); stream = null; }
    }

    public sealed class DataWriter : IDisposable
    {
        Stream stream;
        readonly MemoryStream buffered = new MemoryStream();
        public DataWriter(Stream outputStream) { stream = outputStream; }
        public void WriteBytes(byte[] value) { lock (buffered) buffered.Write(value, 0, value.Length); }
        /// <summary>Writes what was buffered to the stream and gives the count of bytes written.</summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] bytes; lock (buffered) { bytes = buffered.ToArray(); buffered.SetLength(0); }
            var target = stream;
            return AsyncInfo.Run(async token => { await target.WriteAsync(bytes, 0, bytes.Length, token); await target.FlushAsync(token); return (uint)bytes.Length; });
        }
        /// <summary>Unlinks the stream so that Dispose leaves it open.</summary>
        public Stream DetachStream() { var detached = stream; stream = null; return detached; }
        public void Dispose() { stream?.Dispose(); stream = null; }
    }
}
