/*
 * Hosts the Bluetooth FTP server as a long-running process. Main takes the root folder from a
 * single argument, else from the configured setting, else from a folder under the user's
 * documents, and creates it if needed. It then starts FtpServer with OnFtpStatusEvent as the
 * status handler and blocks the main thread. Every status line and every event-log message is
 * appended with a timestamp to a text log under the user's application data folder, which is cut
 * back when it grows too large. WriteEventLog also records milestones in the Windows Application
 * event log.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics; // for Windows EventLog
using Zentevik.LanmeBex.DataSDK.BthFtp;

namespace Zentevik.LanmeBex.DataSDK.BthFtpServer
{
    class Program
    {
        // constants
        private const string Default_Root_Folder_Name = "Bluetooth FTP Folder";
        private const string Default_Log_Name = "Zentevik LanmeBex Bluetooth FTP Server.log";
        /// <summary>
        /// Once the log passes 500000 bytes it is cut to its last 300000, leaving room to grow
        /// before the next cut.
        /// </summary>
        private const int Max_Log_Size = 500000;
        private const int Truncated_Log_Size = 300000;

        /// <summary>
        /// FTP server
        /// </summary>
        private static FtpServer mFtpServer = null;
        /// <summary>
        /// name of free-text log file
        /// If the server is executed by local service, log file name is
        /// C:\Windows\ServiceProfiles\LocalService\AppData\Local\Zentevik LanmeBex Bluetooth FTP Server.log
        /// </summary>
        static readonly string mLogFile = Path.Combine(Application.UserAppDataPath, Default_Log_Name);

        /// <summary>
        /// process entry
        /// </summary>
        /// <param name="args">startup arguments</param>
        static void Main(string[] args)
        {
            try
            {
                // Event IDs 1 to 4 mark startup milestones, and 100 marks a fatal error.
                WriteEventLog(EventLogEntryType.Information, "Bluetooth FTP Server starting.", 1);
                string root_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Default_Root_Folder_Name);
                if (args.Length == 0)
                {
                    // A failure reading the setting is ignored, and the documents default stays.
                    try
                    {
                        string config_root = Properties.Settings.Default.FtpRootFolder;
                        if (!string.IsNullOrEmpty(config_root))
                        {
                            // The stored value may contain variables such as %USERPROFILE%, which
                            // are expanded here.
                            root_path = Environment.ExpandEnvironmentVariables(config_root);
                        }
                    }
                    catch
                    {
                    }
                }
                else if (args.Length == 1)
                {
                    root_path = args[0];
                }
                else
                {
                    // Caught below and logged as event 100, so the process ends without starting
                    // the server.
                    throw new Exception("Too many arguments to start Bluetooth FTP Server.");
                }

                if (!Directory.Exists(root_path))
                {
                    // Needed because FtpServerSession throws for a root that does not exist.
                    Directory.CreateDirectory(root_path);
                }

                WriteEventLog(EventLogEntryType.Information, "Bluetooth root folder: " + root_path, 2);
                mFtpServer = new FtpServer(root_path, OnFtpStatusEvent);
                WriteEventLog(EventLogEntryType.Information, "Bluetooth FTP Server ready.", 3);
                // Sleep(-1) waits with no timeout, which keeps the process alive.
                System.Threading.Thread.Sleep(-1);
                WriteEventLog(EventLogEntryType.Information, "Bluetooth FTP Server exiting.", 4);
            }
            catch (Exception ex)
            {
                WriteEventLog(EventLogEntryType.Error, ex.Message, 100);
            }
        }

        /// <summary>
        /// raise status event
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="args">event data</param>
        static void OnFtpStatusEvent(object sender, FtpStatusEventArgs args)
        {
            // The timestamp uses local time with milliseconds.
            string s = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + ": " + args.StatusInfo;
            // Failures anywhere below are swallowed, so logging can never throw back into the
            // session or into Main.
            try
            {
                long logfile_len;
                using (FileStream fs = new FileStream(mLogFile, FileMode.Append, FileAccess.Write))
                {
                    // Append mode opens the file at its end, and the length read here is the size
                    // before this line is added, so the size check below uses the pre-write size.
                    logfile_len = fs.Length;
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(s);
                    }
                }

                // truncate log file
                if (logfile_len > Max_Log_Size)
                {
                    // The final Truncated_Log_Size bytes are copied to a side file. For a file
                    // that was 500,100 bytes before a 40-byte line, the copy starts at byte
                    // 200,140 and keeps the last 300,000 bytes.
                    string new_log_file = Path.ChangeExtension(mLogFile, ".log.new");
                    using (FileStream src_file = new FileStream(mLogFile, FileMode.Open, FileAccess.Read))
                    {
                        src_file.Seek(src_file.Length - Truncated_Log_Size, SeekOrigin.Begin);
                        using (FileStream dst_file = new FileStream(new_log_file, FileMode.Create, FileAccess.Write))
                        {
                            src_file.CopyTo(dst_file);
                        }
                    }
                    // The old log is deleted first because File.Move fails when the target file
                    // exists.
                    File.Delete(mLogFile);
                    File.Move(new_log_file, mLogFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// write Windows event log
        /// </summary>
        /// <param name="logType">log type, information, warning or error</param>
        /// <param name="sEvent">event string</param>
        /// <param name="id">ID</param>
        static void WriteEventLog(EventLogEntryType logType, string sEvent, int id)
        {
            // The message goes to the text log first, so it is kept even if the event-log write
            // fails.
            OnFtpStatusEvent(null, new FtpStatusEventArgs(sEvent));

            try
            {
                string sSource = "Bluetooth FTP Server";
                string sLog = "Application";
                // The source is registered in the Application log on first use. Registering or
                // writing can fail, and any such failure is ignored.
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }

                EventLog.WriteEntry(sSource, sEvent, logType, id);
            }
            catch
            {
            }
        }
    }
}
