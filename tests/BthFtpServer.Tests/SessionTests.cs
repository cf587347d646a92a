/*
 * Drives one server session at a time through an OBEX test client over a loopback connection, each
 * test rooted in its own fresh temporary folder. The tests send raw OBEX packets (Connect,
 * SetPath, Get, Put, Abort and Disconnect) and check the response codes, the data returned, and
 * the files and folders the session leaves under the root. The Connected helper performs the
 * Connect step that every later request needs, with a chosen maximum packet length.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static BthFtpServer.Tests.ObexTestClient;

namespace BthFtpServer.Tests
{
    /// <summary>
    /// what one client session does, through FtpServerSession.SpawnSession on a loopback connection
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so files left by one test never show up in
        /// another.
        /// </summary>
        private readonly string mRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// The default of 0x2000 bytes is used unless a test needs small packets, as the Get and
        /// Abort tests do with 255.
        /// </summary>
        private ObexTestClient Connected(int max_packet_length = 0x2000)
        {
            ObexTestClient client = SpawnSession(mRoot);
            Assert.Equal(0xA0, client.Connect(max_packet_length).Code);
            return client;
        }

        [Fact]
        public void ConnectAnswersWithIdAndWhoAndDisconnectEndsTheSession()
        {
            ObexTestClient client = SpawnSession(mRoot);
            Response resp = client.Connect(0x400);
            Assert.Equal(0xA0, resp.Code);
            // The answer must carry the Who header (0x4A) equal to the folder-browsing target,
            // plus a four-byte Connection Id (0xCB).
            Assert.Equal(Ftp_Target, resp.Headers[0x4A]);
            Assert.Equal(4, resp.Headers[0xCB].Length);

            Assert.Equal(0xA0, client.End().Code);
            // Disconnect makes the session report its end as its last status line.
            Assert.EndsWith("connection closed", client.mStatus.Last());

            // A log callback that throws must not stop the session from answering Connect and
            // Disconnect.
            ObexTestClient failing_log = SpawnSession(mRoot, (s, e) => throw new IOException());
            Assert.Equal(0xA0, failing_log.Connect(0x400).Code);
            Assert.Equal(0xA0, failing_log.End().Code);
        }

        [Fact]
        public void BrowsesFoldersBelowTheRoot()
        {
            Directory.CreateDirectory(Path.Combine(mRoot, "a", "b"));
            File.WriteAllText(Path.Combine(mRoot, "f.txt"), "12345");
            ObexTestClient client = Connected();

            string listing = client.GetListing(null);
            Assert.Contains("<folder name=\"a\"", listing);
            Assert.Contains("<file name=\"f.txt\" size=\"5\"", listing);
            Assert.DoesNotContain("parent-folder", listing);
            Assert.Contains("<folder name=\"b\"", client.GetListing("a"));
            // A failed listing comes back as the text "code" followed by the response code, here
            // Not Found.
            Assert.Equal("code C4", client.GetListing("missing"));
            // Flag 1 backs up one level, which fails with Not Found at the root.
            Assert.Equal(0xC4, client.SetPath(1, null).Code);

            Assert.Equal(0xA0, client.SetPath(0, "a").Code);
            Assert.Equal(0xA0, client.SetPath(0, "b").Code);
            Assert.Contains("<parent-folder", client.GetListing(null));
            Assert.Equal(0xA0, client.SetPath(1, null).Code);
            Assert.Contains("<folder name=\"b\"", client.GetListing(null));
            // An empty name with flag 0 goes straight back to the root from wherever the session
            // is.
            Assert.Equal(0xA0, client.SetPath(0, "").Code);
            Assert.Contains("<file name=\"f.txt\"", client.GetListing(null));
            client.End();
        }

        [Fact]
        public void SetPathCreatesAMissingFolderUnlessForbidden()
        {
            ObexTestClient client = Connected();
            // Flag 2 forbids creating, so a missing folder gives Not Found and nothing is made.
            Assert.Equal(0xC4, client.SetPath(2, "kept out").Code);
            Assert.Equal(0xA0, client.SetPath(0, "new").Code);
            // "inner" is made inside "new", because the previous SetPath moved the session into
            // it.
            Assert.Equal(0xA0, client.SetPath(0, "inner").Code);
            client.End();

            Assert.True(Directory.Exists(Path.Combine(mRoot, "new", "inner")));
            Assert.False(Directory.Exists(Path.Combine(mRoot, "kept out")));
        }

        [Fact]
        public void GetSendsAFileInPacketsOfTheClientsSize()
        {
            // The values 0 to 999 are wrapped to a byte, so neighbouring positions differ and a
            // lost or reordered packet fails the comparison.
            byte[] content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(mRoot, "data.bin"), content);
            ObexTestClient client = Connected(255);

            List<byte> data = new List<byte>();
            // With 255-byte packets the 1000 bytes take several Continue rounds, which Get gathers
            // into data before the final Success.
            Assert.Equal(0xA0, client.Get(data, 255, Unicode(0x01, "data.bin")).Code);
            Assert.Equal(content, data);
            Assert.Equal(0xC4, client.Get(data, 255, Unicode(0x01, "none.bin")).Code);
            client.End();
        }

        [Fact]
        public void PutWritesAFileSentInOneOrSeveralPackets()
        {
            ObexTestClient client = Connected();
            // Connection Id, Length and a one-byte header are passed over
            Assert.Equal(0x90, client.Request(0x02, Int(0xCB, 1), Unicode(0x01, "parts.txt"), Int(0xC3, 6), new byte[] { 0x97, 1 }, Bytes(0x48, new byte[] { 0x61, 0x62 })).Code);
            Assert.Equal(0x90, client.Request(0x02, Bytes(0x48, new byte[] { 0x63, 0x64 })).Code);
            // The final Put (0x82) with End of Body (0x49) completes the file as "abcdef".
            Assert.Equal(0xA0, client.Request(0x82, Bytes(0x49, new byte[] { 0x65, 0x66 })).Code);
            Assert.Equal(0xA0, client.Request(0x82, Unicode(0x01, "one.txt"), Bytes(0x49, new byte[] { 0x67 })).Code);
            // An empty End of Body still creates the file with length zero, unlike a Put with no
            // body header at all, which deletes.
            Assert.Equal(0xA0, client.Request(0x82, Unicode(0x01, "empty.txt"), Bytes(0x49, new byte[0])).Code);
            Directory.CreateDirectory(Path.Combine(mRoot, "folder"));
            Assert.Equal(0x90, client.Request(0x02, Unicode(0x01, "folder"), Bytes(0x48, new byte[] { 0x61 })).Code);
            // A Put aimed at an existing folder is accepted until its final packet, which is
            // answered 0xD0.
            Assert.Equal(0xD0, client.Request(0x82, Bytes(0x49, new byte[] { 0x62 })).Code);
            Assert.Equal(0xA0, client.End().Code);

            Assert.Equal("abcdef", File.ReadAllText(Path.Combine(mRoot, "parts.txt")));
            Assert.Equal("g", File.ReadAllText(Path.Combine(mRoot, "one.txt")));
            Assert.Equal(0, new FileInfo(Path.Combine(mRoot, "empty.txt")).Length);
        }

        [Fact]
        public void PutWithoutBodyDeletesAFileOrAFolderWithItsContent()
        {
            File.WriteAllText(Path.Combine(mRoot, "f.txt"), "x");
            Directory.CreateDirectory(Path.Combine(mRoot, "d", "e"));
            ObexTestClient client = Connected();
            Assert.Equal(0xA0, client.Request(0x82, Unicode(0x01, "f.txt")).Code);
            // Naming a folder deletes it together with its subfolder "e". A second delete of the
            // same name gives Not Found.
            Assert.Equal(0xA0, client.Request(0x82, Unicode(0x01, "d")).Code);
            Assert.Equal(0xC4, client.Request(0x82, Unicode(0x01, "d")).Code);
            client.End();

            Assert.Empty(Directory.GetFileSystemEntries(mRoot));
        }

        [Fact]
        public void RefusesWhatIsNotServed()
        {
            Directory.CreateDirectory(Path.Combine(mRoot, "a"));
            ObexTestClient client = Connected();
            // Abort (0xFF) with no transfer running is refused with 0xC6, while during a transfer
            // it succeeds.
            Assert.Equal(0xC6, client.Request(0xFF).Code);
            // A non-final Get (0x03) carrying a name is refused with 0xC5.
            Assert.Equal(0xC5, client.Request(0x03, Unicode(0x01, "f.txt")).Code);
            // An opcode the session does not handle is answered 0xD1.
            Assert.Equal(0xD1, client.Request(0x87).Code);
            // A Get carrying only a Type header (0x42) with this value is answered Bad Request
            // (0xC0).
            Assert.Equal(0xC0, client.Get(new List<byte>(), 0xFFFF, Bytes(0x42, new byte[] { 0x74, 0 })).Code);

            Assert.Equal(0xA0, client.SetPath(0, "a").Code);
            // ".." is refused with Bad Request in SetPath, listings, Get and delete alike, even
            // from a subfolder, and nothing is removed.
            Assert.Equal(0xC0, client.SetPath(0, "..").Code);
            Assert.Equal("code C0", client.GetListing(".."));
            Assert.Equal(0xC0, client.Get(new List<byte>(), 0xFFFF, Unicode(0x01, "..")).Code);
            Assert.Equal(0xC0, client.Request(0x82, Unicode(0x01, "..")).Code);
            client.End();

            Assert.True(Directory.Exists(Path.Combine(mRoot, "a")));
        }

        [Fact]
        public void AbortEndsATransfer()
        {
            File.WriteAllBytes(Path.Combine(mRoot, "big.bin"), new byte[1000]);
            ObexTestClient client = Connected(255);
            // 1000 bytes cannot fit one 255-byte packet, so even the final Get (0x83) answers
            // Continue and the transfer stays open.
            Assert.Equal(0x90, client.Request(0x83, Unicode(0x01, "big.bin")).Code);
            Assert.Equal(0xA0, client.Request(0xFF).Code);

            Assert.Equal(0x90, client.Request(0x02, Unicode(0x01, "cut.txt"), Bytes(0x48, new byte[] { 0x61 })).Code);
            Assert.Equal(0xA0, client.Request(0xFF).Code);
            Assert.Equal(0xA0, client.End().Code);

            // An aborted Put leaves no file behind.
            Assert.False(File.Exists(Path.Combine(mRoot, "cut.txt")));
        }
    }
}
