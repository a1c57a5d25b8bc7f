using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BelteVia
{
    /// <summary>
    /// A client for OpenVPN's management interface, which takes and answers plain text lines over
    /// TCP.
    /// </summary>
    class TelnetConnection
    {
        /// <summary>
        /// How long Read waits for a reply to arrive, and for more of it after each part.
        /// </summary>
        private const int ReadWaitMs = 200;
        private readonly TcpClient tcpClient;

        public TelnetConnection(string host, int port)
        {
            tcpClient = new TcpClient(host, port);
        }

        public void WriteLine(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            tcpClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns what has arrived so far as text, or an empty string when nothing has.
        /// </summary>
        public string Read()
        {
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[4096];
            Thread.Sleep(ReadWaitMs);
            while (tcpClient.Available > 0)
            {
                int count = tcpClient.GetStream().Read(buffer, 0, buffer.Length);
                text.Append(Encoding.ASCII.GetString(buffer, 0, count));
                if (tcpClient.Available == 0)
                {
                    Thread.Sleep(ReadWaitMs);
                }
            }
            return text.ToString();
        }
    }
}
