/*
 * A test OBEX client that writes request packets by hand over a socket and parses each response
 * into a code, a length and header values keyed by ID. SpawnSession connects a loopback TCP pair,
 * runs FtpServerSession.SpawnSession on the server end in its own thread, and, unless a handler is
 * given, gathers status strings in mStatus. The Unicode, Bytes and Int helpers encode headers, and
 * Connect, SetPath, Get and GetListing build requests on Request. End sends the request with
 * opcode 0x81, waits for the session thread, then closes the socket, so it must be the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Zentevik.LanmeBex.DataSDK.BthFtp;

namespace BthFtpServer.Tests
{
    /// <summary>
    /// response of the server: code and headers by ID
    /// </summary>
    internal class Response
    {
        public int Code;
        public int Length;
        public Dictionary<int, byte[]> Headers = new Dictionary<int, byte[]>();
    }

    /// <summary>
    /// OBEX client that writes requests and reads responses byte by byte, to a session of its own
    /// or to the running program
    /// </summary>
    internal class ObexTestClient
    {
        /// <summary>
        /// folder-browsing Target F9EC7BC4-953C-11D2-984E-525400DC9E09
        /// </summary>
        public static readonly byte[] Ftp_Target = { 0xF9, 0xEC, 0x7B, 0xC4, 0x95, 0x3C, 0x11, 0xD2, 0x98, 0x4E, 0x52, 0x54, 0x00, 0xDC, 0x9E, 0x09 };

        private Socket mSocket;
        private Thread mSessionThread;
        public List<string> mStatus = new List<string>();

        public ObexTestClient(Socket sock)
        {
            mSocket = sock;
            // A 10-second receive timeout makes a silent server throw in Receive instead of
            // hanging the test.
            mSocket.ReceiveTimeout = 10000;
        }

        /// <summary>
        /// a session of FtpServerSession on one end of a loopback connection, this client on the other
        /// </summary>
        public static ObexTestClient SpawnSession(string root_path, EventHandler<FtpStatusEventArgs> status_event_handler = null)
        {
            // Port 0 lets the system pick a free port; the listener stops after one accept, so the
            // session only ever sees this client.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(listener.LocalEndpoint);
            Socket server_sock = listener.AcceptSocket();
            listener.Stop();

            ObexTestClient client = new ObexTestClient(sock);
            // With no handler passed, each status event appends its StatusInfo to mStatus.
            client.mSessionThread = new Thread(() => FtpServerSession.SpawnSession(server_sock, root_path, status_event_handler ?? ((s, e) => client.mStatus.Add(e.StatusInfo))));
            client.mSessionThread.Start();
            return client;
        }

        public static byte[] Unicode(int id, string s)
        {
            // An empty string gives a header with no value (length 3); otherwise the value is
            // UTF-16BE plus a null, so "a" becomes 00 61 00 00 and the length is 7.
            return Bytes(id, s.Length == 0 ? new byte[0] : Encoding.BigEndianUnicode.GetBytes(s + "\0"));
        }

        public static byte[] Bytes(int id, byte[] data)
        {
            // The length counts the ID and its own two bytes, so the 16-byte Ftp_Target gives 19,
            // written as 00 13.
            int len = data.Length + 3;
            return new byte[] { (byte)id, (byte)(len >> 8), (byte)len }.Concat(data).ToArray();
        }

        public static byte[] Int(int id, int value)
        {
            // A four-byte big-endian value with no length field, the form for IDs whose top bits
            // are 0xC0.
            return new byte[] { (byte)id, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] FolderListingType = Bytes(0x42, Encoding.ASCII.GetBytes("x-obex/folder-listing\0"));

        /// <summary>
        /// send a request of the parts given, read the response
        /// </summary>
        public Response Request(int op_code, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            int len = body.Length + 3;
            // The packet is the opcode, a two-byte length that includes these 3 bytes, then the
            // parts joined in order.
            mSocket.Send(new byte[] { (byte)op_code, (byte)(len >> 8), (byte)len }.Concat(body).ToArray());

            byte[] head = Receive(3);
            Response resp = new Response();
            resp.Code = head[0];
            resp.Length = (head[1] << 8) | head[2];
            byte[] rest = Receive(resp.Length - 3);
            // a Connect response has version, flags and max packet length before its headers
            int offset = op_code == 0x80 ? 4 : 0;
            while (offset < rest.Length)
            {
                int id = rest[offset];
                // hl is the whole header size: 2 for a one-byte value, 5 for four bytes, else the
                // length field; start skips the ID and any length bytes. For a 10-byte End of
                // Body, hl is 13 and the value starts at offset+3.
                int hl = (id & 0xC0) == 0x80 ? 2 : (id & 0xC0) == 0xC0 ? 5 : (rest[offset + 1] << 8) | rest[offset + 2];
                int start = (id & 0x80) == 0 ? 3 : 1;
                // A repeated ID keeps only its last value.
                resp.Headers[id] = rest.Skip(offset + start).Take(hl - start).ToArray();
                offset += hl;
            }
            return resp;
        }

        private byte[] Receive(int len)
        {
            byte[] b = new byte[len];
            for (int n = 0; n < len; )
            {
                int r = mSocket.Receive(b, n, len - n, SocketFlags.None);
                // A zero-byte read means the server closed the connection before the response was
                // complete.
                if (r == 0)
                {
                    throw new EndOfStreamException();
                }
                n += r;
            }
            return b;
        }

        public Response Connect(int max_packet_length)
        {
            return Request(0x80, new byte[] { 0x10, 0, (byte)(max_packet_length >> 8), (byte)max_packet_length }, Bytes(0x46, Ftp_Target));
        }

        public Response SetPath(int flags, string name)
        {
            // The flags byte is followed by a constants byte of 0; a null name sends no Name
            // header, while "" sends an empty one.
            return name == null ? Request(0x85, new byte[] { (byte)flags, 0 }) : Request(0x85, new byte[] { (byte)flags, 0 }, Unicode(0x01, name));
        }

        /// <summary>
        /// Get, repeated while the server answers Continue; the Body parts are gathered
        /// </summary>
        public Response Get(List<byte> data, int max_packet_length, params byte[][] parts)
        {
            for (; ; )
            {
                Response resp = Request(0x83, parts);
                // Each response must fit within the packet length the client announced.
                Assert.InRange(resp.Length, 3, max_packet_length);
                byte[] part;
                if (resp.Headers.TryGetValue(0x48, out part) || resp.Headers.TryGetValue(0x49, out part))
                {
                    data.AddRange(part);
                }
                // 0x90 (Continue) asks for another Get; any other code ends the transfer.
                if (resp.Code != 0x90)
                {
                    return resp;
                }
                // Gets after the first carry no headers.
                parts = new byte[0][];
            }
        }

        public string GetListing(string name)
        {
            List<byte> data = new List<byte>();
            Response resp = name == null ? Get(data, 0xFFFF, FolderListingType) : Get(data, 0xFFFF, FolderListingType, Unicode(0x01, name));
            // On a code other than OK (0xA0), the text "code XX" lets tests compare failures as
            // strings.
            return resp.Code == 0xA0 ? Encoding.UTF8.GetString(data.ToArray()) : "code " + resp.Code.ToString("X2");
        }

        /// <summary>
        /// disconnect and wait for the session to end
        /// </summary>
        public Response End()
        {
            Response resp = Request(0x81);
            if (mSessionThread != null)
            {
                // Joining before closing lets the session finish handling the disconnect.
                mSessionThread.Join();
            }
            mSocket.Close();
            return resp;
        }
    }
}
