// Stand-in for the Bluetooth radio: the few members of the InTheHand.Net.Bluetooth (32feet) package that
// the server calls, compiled where there is no Windows Bluetooth stack. Instead of an RFCOMM service it
// listens on 127.0.0.1 TCP port 650 (OBEX over TCP) and hands over each accepted socket as a client.
using System;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// Bluetooth service class IDs
    /// </summary>
    public static class BluetoothService
    {
        /// <summary>
        /// OBEX File Transfer profile, UUID 0x1106 on the Bluetooth base UUID
        /// </summary>
        public static readonly Guid ObexFileTransfer = new Guid("00001106-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// connection of one client
    /// </summary>
    public class BluetoothClient
    {
        private Socket mClient;

        internal BluetoothClient(Socket client)
        {
            mClient = client;
        }

        /// <summary>
        /// socket to the client
        /// </summary>
        public Socket Client
        {
            get
            {
                return mClient;
            }
        }
    }

    /// <summary>
    /// listener for clients of a service
    /// </summary>
    public class BluetoothListener
    {
        private const int Obex_Tcp_Port = 650;

        private TcpListener mListener = new TcpListener(IPAddress.Loopback, Obex_Tcp_Port);

        /// <summary>
        /// create a listener; every service shares the one port
        /// </summary>
        /// <param name="service">service class ID</param>
        public BluetoothListener(Guid service)
        {
        }

        /// <summary>
        /// start listening
        /// </summary>
        public void Start()
        {
            mListener.Start();
        }

        /// <summary>
        /// wait for the next client
        /// </summary>
        /// <returns>client connection</returns>
        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(mListener.AcceptSocket());
        }
    }
}
