using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Zentevik.LanmeBex.DataSDK.Obex
{
    /// <summary>
    /// OBEX header, and the plain header for an ID that has no class of its own. The top two bits of
    /// the ID give the form of the value: 0x00 Unicode text and 0x40 byte sequence carry a 2-byte
    /// length, 0x80 is one byte, 0xC0 four bytes.
    /// </summary>
    internal class Header
    {
        /// <summary>
        /// header ID
        /// </summary>
        private byte mID;

        /// <summary>
        /// value as it stands in the packet, without ID and length
        /// </summary>
        private byte[] mData;

        /// <summary>
        /// create header
        /// </summary>
        /// <param name="id">header ID</param>
        /// <param name="data">encoded value</param>
        public Header(byte id, byte[] data)
        {
            mID = id;
            mData = data;
        }

        /// <summary>
        /// header ID
        /// </summary>
        public byte ID
        {
            get
            {
                return mID;
            }
        }

        /// <summary>
        /// encoded value
        /// </summary>
        protected byte[] Data
        {
            get
            {
                return mData;
            }
        }

        /// <summary>
        /// write header to a packet
        /// </summary>
        /// <param name="s">packet stream</param>
        public void Write(Stream s)
        {
            s.WriteByte(mID);
            // Unicode text and byte sequences carry a length that counts ID and length too
            if ((mID & 0x80) == 0)
            {
                int len = mData.Length + 3;
                s.WriteByte((byte)(len >> 8));
                s.WriteByte((byte)len);
            }
            s.Write(mData, 0, mData.Length);
        }

        /// <summary>
        /// read a header from a packet
        /// </summary>
        /// <param name="buf">packet</param>
        /// <param name="offset">header position, moved past the header</param>
        /// <returns>header</returns>
        public static Header Read(byte[] buf, ref int offset)
        {
            byte id = buf[offset];
            int start = offset + 1;
            int len;
            switch (id & 0xC0)
            {
                case 0x80:
                    len = 1;
                    break;
                case 0xC0:
                    len = 4;
                    break;
                default:
                    start = offset + 3;
                    len = ((buf[offset + 1] << 8) | buf[offset + 2]) - 3;
                    break;
            }
            byte[] data = new byte[len];
            Array.Copy(buf, start, data, 0, len);
            offset = start + len;

            switch (id)
            {
                case NameHeader.Name_ID:
                    return new NameHeader(data);
                case TypeHeader.Type_ID:
                    return new TypeHeader(data);
                case TargetHeader.Target_ID:
                    return new TargetHeader(data);
                case BodyHeader.Body_ID:
                    return new BodyHeader(id, data);
                case EndOfBodyHeader.End_Of_Body_ID:
                    return new EndOfBodyHeader(data);
            }
            return new Header(id, data);
        }
    }

    /// <summary>
    /// headers of a packet
    /// </summary>
    internal class HeaderCollection : List<Header>
    {
        /// <summary>
        /// first header of a type
        /// </summary>
        /// <typeparam name="T">header type</typeparam>
        /// <returns>header, null if there is none</returns>
        public T Select<T>() where T : Header
        {
            return this.OfType<T>().FirstOrDefault();
        }
    }

    /// <summary>
    /// Name header, Unicode text
    /// </summary>
    internal class NameHeader : Header
    {
        public const byte Name_ID = 0x01;

        /// <summary>
        /// create from packet data, UTF-16BE with a terminating null
        /// </summary>
        public NameHeader(byte[] data)
            : base(Name_ID, data)
        {
        }

        /// <summary>
        /// name, empty for an empty header
        /// </summary>
        public string Value
        {
            get
            {
                return Encoding.BigEndianUnicode.GetString(Data).TrimEnd('\0');
            }
        }
    }

    /// <summary>
    /// Type header, ASCII text with a terminating null
    /// </summary>
    internal class TypeHeader : Header
    {
        public const byte Type_ID = 0x42;

        public TypeHeader(byte[] data)
            : base(Type_ID, data)
        {
        }

        /// <summary>
        /// type
        /// </summary>
        public string Value
        {
            get
            {
                return Encoding.ASCII.GetString(Data).TrimEnd('\0');
            }
        }
    }

    /// <summary>
    /// Target header, the service the client asks for
    /// </summary>
    internal class TargetHeader : Header
    {
        public const byte Target_ID = 0x46;

        public TargetHeader(byte[] data)
            : base(Target_ID, data)
        {
        }

        /// <summary>
        /// service ID
        /// </summary>
        public byte[] Value
        {
            get
            {
                return Data;
            }
        }
    }

    /// <summary>
    /// Who header, the service that answers
    /// </summary>
    internal class WhoHeader : Header
    {
        public WhoHeader(byte[] who)
            : base(0x4A, who)
        {
        }
    }

    /// <summary>
    /// Connection Id header
    /// </summary>
    internal class ConnectionIdHeader : Header
    {
        public ConnectionIdHeader(int id)
            : base(0xCB, new byte[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id })
        {
        }
    }

    /// <summary>
    /// Body header, one part of an object
    /// </summary>
    internal class BodyHeader : Header
    {
        public const byte Body_ID = 0x48;

        /// <summary>
        /// create a body part
        /// </summary>
        /// <param name="id">Body or End of Body</param>
        /// <param name="data">part of the object</param>
        public BodyHeader(byte id, byte[] data)
            : base(id, data)
        {
        }

        /// <summary>
        /// part of the object
        /// </summary>
        public byte[] Value
        {
            get
            {
                return Data;
            }
        }
    }

    /// <summary>
    /// End of Body header, the last part of an object
    /// </summary>
    internal class EndOfBodyHeader : BodyHeader
    {
        public const byte End_Of_Body_ID = 0x49;

        public EndOfBodyHeader(byte[] data)
            : base(End_Of_Body_ID, data)
        {
        }
    }
}
