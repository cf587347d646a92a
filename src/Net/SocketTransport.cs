using System.IO;
using System.Net.Sockets;

namespace Zentevik.LanmeBex.DataSDK.Net
{
    /// <summary>
    /// transport over a connected socket
    /// </summary>
    internal class SocketTransport : ITransport
    {
        /// <summary>
        /// connected socket
        /// </summary>
        private Socket mSocket;

        /// <summary>
        /// stream over the socket, owns it
        /// </summary>
        private NetworkStream mStream;

        /// <summary>
        /// create transport
        /// </summary>
        /// <param name="sock">connected socket</param>
        public SocketTransport(Socket sock)
        {
            mSocket = sock;
            mStream = new NetworkStream(sock, true);
        }

        /// <summary>
        /// close the socket
        /// </summary>
        public void Close()
        {
            mStream.Close();
        }

        /// <summary>
        /// socket is connected
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return mSocket.Connected;
            }
        }

        /// <summary>
        /// send bytes
        /// </summary>
        public void Send(byte[] buf, int offset, int len)
        {
            mStream.Write(buf, offset, len);
        }

        /// <summary>
        /// send the rest of a stream
        /// </summary>
        public void Send(Stream data)
        {
            data.CopyTo(mStream);
        }

        /// <summary>
        /// receive what has arrived, at most len bytes
        /// </summary>
        /// <returns>bytes received, 0 when the peer has closed</returns>
        public int Receive(byte[] buf, int offset, int len)
        {
            return mStream.Read(buf, offset, len);
        }

        /// <summary>
        /// receive what has arrived into a stream
        /// </summary>
        /// <returns>bytes received, 0 when the peer has closed</returns>
        public int Receive(Stream data)
        {
            byte[] buf = new byte[mSocket.ReceiveBufferSize];
            int len = mStream.Read(buf, 0, buf.Length);
            data.Write(buf, 0, len);
            return len;
        }
    }
}
