/*
 * Starts the built server executable under mono as a separate process, with HOME pointed at a
 * fresh temporary folder so that the log it writes can be found and checked afterwards. One test
 * talks to the running server over TCP port 650 with two OBEX test clients at once, then kills the
 * process and checks the log's line format and messages. The other test starts the server with two
 * arguments, expects it to exit on its own, and checks that an overlong log is cut.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BthFtpServer.Tests
{
    /// <summary>
    /// the program as its users start it, with a home folder of its own for the log
    /// </summary>
    public class ProgramTests
    {
        private const string Log_Name = "Zentevik LanmeBex Bluetooth FTP Server.log";

        /// <summary>
        /// This is a new random folder under the temp path, and xUnit builds a new instance for
        /// each test, so each test gets its own home and its own log.
        /// </summary>
        private readonly string mHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private Process Start(string args)
        {
            // The executable path is quoted so spaces in it survive, but args are appended as
            // given, so callers quote their own values.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BthFtpServer.exe") + "\" " + args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = mHome;
            // With XDG_CONFIG_HOME removed and HOME overridden, the log is expected somewhere
            // under mHome, which LogFile searches.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            return Process.Start(psi);
        }

        private string LogFile
        {
            get
            {
                // Single throws if no matching log file, or more than one, exists anywhere below
                // the home folder.
                return Directory.GetFiles(mHome, Log_Name, SearchOption.AllDirectories).Single();
            }
        }

        private static ObexTestClient ConnectTo650()
        {
            // Retries while the server is still starting: attempts 0 to 99 each sleep 100 ms after
            // a refused connection, about ten seconds in all, and a failure at attempt 100 is no
            // longer caught and ends the test.
            for (int i = 0; ; ++i)
            {
                try
                {
                    TcpClient tcp = new TcpClient("127.0.0.1", 650);
                    return new ObexTestClient(tcp.Client);
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void ServesSeveralClientsAtOnceAndLogsIt()
        {
            string root = Path.Combine(mHome, "shared folder");
            Process server = Start("\"" + root + "\"");
            try
            {
                ObexTestClient first = ConnectTo650();
                ObexTestClient second = ConnectTo650();
                Response first_resp = first.Connect(0x400);
                Response second_resp = second.Connect(0x400);
                // Two sessions open at the same time must get different Connection Id headers
                // (0xCB).
                Assert.NotEqual(first_resp.Headers[0xCB], second_resp.Headers[0xCB]);

                // Flag 0 lets SetPath create "sub". The first client is then inside it and sees a
                // parent entry, while the second, still at the root, lists the new folder, so
                // folders are shared but each session keeps its own current path.
                Assert.Equal(0xA0, first.SetPath(0, "sub").Code);
                Assert.Contains("<parent-folder", first.GetListing(null));
                Assert.Contains("<folder name=\"sub\"", second.GetListing(null));
                Assert.Equal(0xA0, first.End().Code);
                Assert.Equal(0xA0, second.End().Code);
                // the sessions log their end after their last answer
                for (int i = 0; i < 100 && Regex.Matches(File.ReadAllText(LogFile), "connection closed").Count < 2; ++i)
                {
                    // This wait is bounded at 100 rounds of 100 ms, so a missing log line shows up
                    // as a failed assertion below rather than a hang.
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // The server does not stop by itself, so it is killed and awaited before the whole
                // log is read.
                server.Kill();
                server.WaitForExit();
            }

            string[] lines = File.ReadAllLines(LogFile);
            // Every line, not only the first, must start with a date, a time with milliseconds,
            // and ": ".
            Assert.All(lines, l => Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3}: ", l));
            string log = string.Join("\n", lines);
            Assert.Contains("Bluetooth FTP Server starting.", log);
            Assert.Contains("Bluetooth root folder: " + root, log);
            Assert.Contains("Bluetooth FTP Server ready.", log);
            // The dot matches the one-character session name, which differs between the two
            // clients.
            Assert.Matches("Session .: SetPath: 'sub' created", log);
            Assert.Equal(2, Regex.Matches(log, "Session .: connection closed").Count);
        }

        [Fact]
        public void TooManyArgumentsIsLoggedAndTheLogIsCutWhenTooLong()
        {
            Process first = Start("a b");
            Assert.True(first.WaitForExit(30000));
            // The refused start must be the last log line, and the process has to exit within 30
            // seconds instead of serving.
            Assert.EndsWith(": Too many arguments to start Bluetooth FTP Server.", File.ReadAllLines(LogFile).Last());

            // Grows the log past 500000 bytes so the next start has to shorten it.
            File.AppendAllText(LogFile, new string('x', 500000) + "\n");
            Process second = Start("a b");
            Assert.True(second.WaitForExit(30000));
            string[] lines = File.ReadAllLines(LogFile);
            Assert.EndsWith(": Too many arguments to start Bluetooth FTP Server.", lines.Last());
            // The expected length is 300000 kept bytes, plus the new line and its newline; for
            // example, a 60-character last line gives 300061.
            Assert.Equal(300000 + lines.Last().Length + 1, new FileInfo(LogFile).Length);
            // The two arguments are not taken as a root folder, so no folder "a" appears relative
            // to the working directory.
            Assert.False(Directory.Exists("a"));
        }
    }
}
