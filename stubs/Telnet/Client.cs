// Stands in for the Telnet package (PrimS.Telnet), which is not served here. Only what
// TextToTelnet calls, over a plain TCP connection.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrimS.Telnet
{
    public class Client : IDisposable
    {
        private TcpClient _Tcp = new TcpClient();
        private NetworkStream _Stream;
        private bool _Disposed;

        /// <summary>
        /// Connects at once, and throws when nothing listens on the host and port.
        /// </summary>
        public Client(string Host, int Port, CancellationToken Token)
        {
            _Tcp.ConnectAsync(Host, Port, Token).AsTask().GetAwaiter().GetResult();
            _Stream = _Tcp.GetStream();
        }

        /// <summary>
        /// Returns the text that arrives within the timeout, or "" when none does or the client is
        /// disposed. Throws when the device has closed the connection.
        /// </summary>
        public async Task<string> ReadAsync(TimeSpan Timeout)
        {
            byte[] BUFFER = new byte[4096];
            int COUNT;
            //
            using (CancellationTokenSource CANCEL = new CancellationTokenSource(Timeout))
            {
                try
                {
                    COUNT = await _Stream.ReadAsync(BUFFER, CANCEL.Token);
                }
                catch (Exception EX) when (EX is OperationCanceledException || _Disposed)
                {
                    return "";
                }
            }
            if (COUNT == 0 && !_Disposed) throw new IOException("The device closed the connection");
            return Encoding.UTF8.GetString(BUFFER, 0, COUNT);
        }

        public async Task WriteLine(string Text, string LineEnd)
        {
            await _Stream.WriteAsync(Encoding.UTF8.GetBytes(Text + LineEnd));
        }

        public void Dispose()
        {
            _Disposed = true;
            _Tcp.Dispose();
        }
    }
}
