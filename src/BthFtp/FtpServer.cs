using System;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Zentevik.LanmeBex.DataSDK.BthFtp
{
    /// <summary>
    /// FTP server, accepts Bluetooth OBEX File Transfer clients
    /// </summary>
    public class FtpServer
    {
        /// <summary>
        /// FTP root path
        /// </summary>
        private string mRootPath;

        /// <summary>
        /// status event handed to every session
        /// </summary>
        private EventHandler<FtpStatusEventArgs> mStatusEventHandler;

        /// <summary>
        /// listener for OBEX File Transfer clients
        /// </summary>
        private BluetoothListener mListener;

        /// <summary>
        /// start listening; clients are accepted on a background thread
        /// </summary>
        /// <param name="root_path">FTP root path</param>
        /// <param name="status_event_handler">status event</param>
        public FtpServer(string root_path, EventHandler<FtpStatusEventArgs> status_event_handler)
        {
            mRootPath = root_path;
            mStatusEventHandler = status_event_handler;
            mListener = new BluetoothListener(BluetoothService.ObexFileTransfer);
            mListener.Start();

            Thread accept_thread = new Thread(AcceptClients);
            accept_thread.IsBackground = true;
            accept_thread.Start();
        }

        /// <summary>
        /// accept clients, each session runs on its own thread until it ends
        /// </summary>
        private void AcceptClients()
        {
            for (; ; )
            {
                Socket sock = mListener.AcceptBluetoothClient().Client;
                Thread session_thread = new Thread(() => FtpServerSession.SpawnSession(sock, mRootPath, mStatusEventHandler));
                session_thread.IsBackground = true;
                session_thread.Start();
            }
        }
    }
}
