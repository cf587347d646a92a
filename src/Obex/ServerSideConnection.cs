using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Zentevik.LanmeBex.DataSDK.Net;

namespace Zentevik.LanmeBex.DataSDK.Obex
{
    /// <summary>
    /// server side of an OBEX connection: receives requests, sends responses
    /// </summary>
    internal class ServerSideConnection
    {
        /// <summary>
        /// channel to the client
        /// </summary>
        private ITransport mTransport;

        /// <summary>
        /// largest packet the client accepts, 255 until it connects
        /// </summary>
        private int mMaxPacketSize = 255;

        /// <summary>
        /// receive buffer, large enough for any packet
        /// </summary>
        private byte[] mBuffer = new byte[0xFFFF];

        /// <summary>
        /// create connection
        /// </summary>
        /// <param name="sock">socket to the client</param>
        public ServerSideConnection(Socket sock)
        {
            mTransport = new SocketTransport(sock);
        }

        /// <summary>
        /// largest packet the client accepts
        /// </summary>
        public int MaxPacketSize
        {
            get
            {
                return mMaxPacketSize;
            }
            set
            {
                mMaxPacketSize = value;
            }
        }

        /// <summary>
        /// receive the next request
        /// </summary>
        /// <returns>request, null when the client has gone</returns>
        public RequestPacket ReceiveRequest()
        {
            if (!ReceiveAll(0, 3))
            {
                return null;
            }
            int len = (mBuffer[1] << 8) | mBuffer[2];
            if (!ReceiveAll(3, len - 3))
            {
                return null;
            }
            return RequestPacket.Parse(mBuffer, len);
        }

        /// <summary>
        /// receive bytes into the buffer
        /// </summary>
        /// <param name="offset">buffer position</param>
        /// <param name="len">bytes wanted</param>
        /// <returns>false when the client has gone</returns>
        private bool ReceiveAll(int offset, int len)
        {
            while (len > 0)
            {
                int n = mTransport.Receive(mBuffer, offset, len);
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
                len -= n;
            }
            return true;
        }

        /// <summary>
        /// send a response without headers
        /// </summary>
        /// <param name="code">response code</param>
        public void SendResponse(ResponseCode code)
        {
            SendPacket(new ResponsePacket(code));
        }

        /// <summary>
        /// send a response
        /// </summary>
        /// <param name="resp">response</param>
        public void SendPacket(ResponsePacket resp)
        {
            byte[] b = resp.ToArray();
            mTransport.Send(b, 0, b.Length);
        }

        /// <summary>
        /// answer a Get with an object: a Continue with a Body part to each Get of the client, then
        /// OK with the End of Body. An Abort ends the transfer.
        /// </summary>
        /// <param name="name">object name</param>
        /// <param name="data">object</param>
        public void SendGetResponse(string name, byte[] data)
        {
            int sent = 0;
            for (; ; )
            {
                // the packet and the body header take 6 bytes
                int len = Math.Min(mMaxPacketSize - 6, data.Length - sent);
                byte[] part = new byte[len];
                Array.Copy(data, sent, part, 0, len);
                sent += len;

                bool last = sent == data.Length;
                ResponsePacket resp = new ResponsePacket(last ? ResponseCode.OK : ResponseCode.Continue);
                resp.Add(last ? new EndOfBodyHeader(part) : new BodyHeader(BodyHeader.Body_ID, part));
                SendPacket(resp);
                if (last)
                {
                    return;
                }

                RequestPacket req = ReceiveRequest();
                if (req == null)
                {
                    return;
                }
                if (req.OpCode == ObexOpCode.Abort)
                {
                    SendResponse(ResponseCode.OK);
                    return;
                }
            }
        }

        /// <summary>
        /// answer the packets of a Put with Continue; the caller answers the final one
        /// </summary>
        /// <param name="put_req">first packet of the transfer</param>
        /// <returns>whole object, null if the client aborted or has gone</returns>
        public byte[] ContinuePutResponse(PutPacket put_req)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                RequestPacket req = put_req;
                for (; ; )
                {
                    foreach (BodyHeader body_h in req.Headers.OfType<BodyHeader>())
                    {
                        ms.Write(body_h.Value, 0, body_h.Value.Length);
                    }
                    if (req.OpCode == ObexOpCode.Put_F)
                    {
                        return ms.ToArray();
                    }
                    SendResponse(ResponseCode.Continue);

                    req = ReceiveRequest();
                    if (req == null)
                    {
                        return null;
                    }
                    if (req.OpCode == ObexOpCode.Abort)
                    {
                        SendResponse(ResponseCode.OK);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// close the connection
        /// </summary>
        public void Close()
        {
            mTransport.Close();
        }
    }
}
