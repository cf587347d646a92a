using System.IO;

namespace Zentevik.LanmeBex.DataSDK.Obex
{
    /// <summary>
    /// request from a client
    /// </summary>
    internal class RequestPacket
    {
        /// <summary>
        /// operation
        /// </summary>
        private ObexOpCode mOpCode;

        /// <summary>
        /// headers
        /// </summary>
        private HeaderCollection mHeaders = new HeaderCollection();

        /// <summary>
        /// create request
        /// </summary>
        /// <param name="op_code">operation, with the final bit</param>
        public RequestPacket(ObexOpCode op_code)
        {
            mOpCode = op_code;
        }

        /// <summary>
        /// operation, with the final bit
        /// </summary>
        public ObexOpCode OpCode
        {
            get
            {
                return mOpCode;
            }
        }

        /// <summary>
        /// headers
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                return mHeaders;
            }
        }

        /// <summary>
        /// read a whole request; Connect and SetPath carry fields before their headers
        /// </summary>
        /// <param name="buf">packet</param>
        /// <param name="len">packet length</param>
        /// <returns>request of the class for its opcode</returns>
        public static RequestPacket Parse(byte[] buf, int len)
        {
            ObexOpCode op_code = (ObexOpCode)buf[0];
            RequestPacket req;
            int offset = 3;
            switch (op_code)
            {
                case ObexOpCode.Connect:
                    // version, flags, max packet length
                    req = new ConnectPacket((buf[5] << 8) | buf[6]);
                    offset = 7;
                    break;
                case ObexOpCode.SetPath:
                    // flags, constants
                    req = new SetPathPacket(buf[3]);
                    offset = 5;
                    break;
                case ObexOpCode.Put:
                case ObexOpCode.Put_F:
                    req = new PutPacket(op_code);
                    break;
                default:
                    req = new RequestPacket(op_code);
                    break;
            }

            while (offset < len)
            {
                req.Headers.Add(Header.Read(buf, ref offset));
            }
            return req;
        }
    }

    /// <summary>
    /// Connect request
    /// </summary>
    internal class ConnectPacket : RequestPacket
    {
        /// <summary>
        /// largest packet the client accepts
        /// </summary>
        private int mMaxPacketLength;

        public ConnectPacket(int max_packet_length)
            : base(ObexOpCode.Connect)
        {
            mMaxPacketLength = max_packet_length;
        }

        /// <summary>
        /// largest packet the client accepts
        /// </summary>
        public int MaxPacketLength
        {
            get
            {
                return mMaxPacketLength;
            }
        }
    }

    /// <summary>
    /// SetPath request
    /// </summary>
    internal class SetPathPacket : RequestPacket
    {
        /// <summary>
        /// flags, bit 0 backs up a level, bit 1 forbids creating the folder
        /// </summary>
        private byte mFlags;

        public SetPathPacket(byte flags)
            : base(ObexOpCode.SetPath)
        {
            mFlags = flags;
        }

        /// <summary>
        /// go to the parent folder
        /// </summary>
        public bool DotDot
        {
            get
            {
                return (mFlags & 0x01) != 0;
            }
        }

        /// <summary>
        /// don't create a missing folder
        /// </summary>
        public bool NoCreate
        {
            get
            {
                return (mFlags & 0x02) != 0;
            }
        }
    }

    /// <summary>
    /// Put request, a part of the transfer or its final packet
    /// </summary>
    internal class PutPacket : RequestPacket
    {
        public PutPacket(ObexOpCode op_code)
            : base(op_code)
        {
        }
    }

    /// <summary>
    /// response to a client
    /// </summary>
    internal class ResponsePacket
    {
        /// <summary>
        /// response code
        /// </summary>
        private ResponseCode mCode;

        /// <summary>
        /// headers
        /// </summary>
        private HeaderCollection mHeaders = new HeaderCollection();

        /// <summary>
        /// create response
        /// </summary>
        /// <param name="code">response code</param>
        public ResponsePacket(ResponseCode code)
        {
            mCode = code;
        }

        /// <summary>
        /// add a header
        /// </summary>
        /// <param name="h">header</param>
        public void Add(Header h)
        {
            mHeaders.Add(h);
        }

        /// <summary>
        /// write the fields that stand before the headers
        /// </summary>
        /// <param name="s">packet stream</param>
        protected virtual void WriteFields(Stream s)
        {
        }

        /// <summary>
        /// packet bytes
        /// </summary>
        /// <returns>whole packet</returns>
        public byte[] ToArray()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // the length is filled in once the packet is written
                ms.WriteByte((byte)mCode);
                ms.WriteByte(0);
                ms.WriteByte(0);
                WriteFields(ms);
                foreach (Header h in mHeaders)
                {
                    h.Write(ms);
                }
                byte[] b = ms.ToArray();
                b[1] = (byte)(b.Length >> 8);
                b[2] = (byte)b.Length;
                return b;
            }
        }
    }

    /// <summary>
    /// response to Connect
    /// </summary>
    internal class ConnectResponsePacket : ResponsePacket
    {
        /// <summary>
        /// largest packet the server accepts
        /// </summary>
        private const int Max_Packet_Length = 0xFFFF;

        public ConnectResponsePacket(ResponseCode code)
            : base(code)
        {
        }

        /// <summary>
        /// version 1.0, flags 0, max packet length
        /// </summary>
        /// <param name="s">packet stream</param>
        protected override void WriteFields(Stream s)
        {
            s.WriteByte(0x10);
            s.WriteByte(0);
            s.WriteByte(Max_Packet_Length >> 8);
            s.WriteByte(Max_Packet_Length & 0xFF);
        }
    }
}
