/*
 * Serves one Bluetooth OBEX file-transfer client over a socket. SpawnSession builds a session and
 * runs its receive loop on the calling thread until the client disconnects, the connection drops
 * or an exception ends it. Run dispatches each request by opcode to handlers that answer SetPath,
 * Get, Put and Put_F by browsing, reading, writing or deleting files below the root folder. The
 * current folder is a stack of names that SetPath pushes and pops and that GetCurrentDir rebuilds
 * into a path, and client-supplied names are checked with IsBelowFolder against it before file
 * access. Progress is reported through StatusEvent as text prefixed with the session's connection
 * ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Zentevik.LanmeBex.DataSDK.Obex;

namespace Zentevik.LanmeBex.DataSDK.BthFtp
{
    /// <summary>
    /// Event args
    /// </summary>
    public class FtpStatusEventArgs : EventArgs
    {
        /// <summary>
        /// All status start with "Session {ID}: ". ID is the connection ID of the FTP client
        /// </summary>
        private string mStatusInfo;

        /// <summary>
        /// create an event args
        /// </summary>
        /// <param name="status">status</param>
        public FtpStatusEventArgs(string status)
        {
            mStatusInfo = status;
        }

        /// <summary>
        /// create
        /// </summary>
        /// <param name="fmt">format</param>
        /// <param name="args">parameters</param>
        public FtpStatusEventArgs(string fmt, params object[] args)
        {
            // Formats at once, so a pattern whose placeholders don't match the arguments throws
            // here, in the constructor.
            mStatusInfo = string.Format(fmt, args);
        }

        /// <summary>
        /// status text
        /// </summary>
        public string StatusInfo
        {
            get
            {
                return mStatusInfo;
            }
        }
    }

    /// <summary>
    /// FTP server session
    /// </summary>
    public class FtpServerSession
    {
        /// <summary>
        /// connection counter
        /// </summary>
        private static int sConnectionCounter = 0;

        /// <summary>
        /// my connection ID
        /// </summary>
        private int mMyConnectionId;

        /// <summary>
        /// session root path
        /// </summary>
        private string mRootPath;

        /// <summary>
        /// connection to Bluetooth client
        /// </summary>
        private ServerSideConnection mConnection;

        public delegate void StatusEventHandler(string status);

        /// <summary>
        /// status event
        /// </summary>
        public event EventHandler<FtpStatusEventArgs> StatusEvent =
            (sender, args) => { };

        /// <summary>
        /// session working folder
        /// </summary>
        private Stack<string> mFolderStack = new Stack<string>();

        /// <summary>
        /// spawn a session to process FTP client
        /// </summary>
        /// <param name="sock">Bluetooth socket from FTP client</param>
        /// <param name="root_path">FTP root path</param>
        /// <param name="status_event_handler">status event</param>
        public static FtpServerSession SpawnSession(Socket sock, string root_path, EventHandler<FtpStatusEventArgs> status_event_handler)
        {
            FtpServerSession session =
                new FtpServerSession(sock, root_path);
            // The handler is attached before Run starts, so it receives every status line,
            // including the first one naming the root folder.
            if (status_event_handler != null)
            {
                session.StatusEvent += status_event_handler;
            }
            // Run blocks until the session ends, so the returned session has already closed its
            // connection.
            session.Run();
            return session;
        }

        /// <summary>
        /// create FTP session
        /// </summary>
        /// <param name="sock">Bluetooth socket</param>
        /// <param name="root_path">FTP server folder path</param>
        private FtpServerSession(Socket sock, string root_path)
        {
            if (sock == null)
            {
                throw new ArgumentNullException("sock");
            }

            if (root_path == null)
            {
                throw new ArgumentNullException("root_path");
            }

            // The root must already exist; the session never creates it.
            if (!Directory.Exists(root_path))
            {
                throw new FileNotFoundException("root path");
            }

            // Interlocked keeps IDs unique across sessions spawned at the same time: the first
            // session gets 1, the next 2, and so on. The ID prefixes every status line and is sent
            // back in the connect response.
            mMyConnectionId = Interlocked.Increment(ref sConnectionCounter);
            mRootPath = root_path;
            mConnection = new ServerSideConnection(sock);
        }

        /// <summary>
        /// raise status event
        /// </summary>
        /// <param name="fmt">format</param>
        /// <param name="args">parameters</param>
        private void RaiseStatusEvent(string fmt, params object[] args)
        {
            try
            {
                // Formatting the caller's text can throw, for example on a stray brace in fmt;
                // that, or a throwing handler, lands in the catch below instead of breaking the
                // request loop.
                string s = string.Format(fmt, args);
                // The already formatted text is passed as an argument, so braces inside it are not
                // read as placeholders a second time. StatusEvent starts with an empty handler, so
                // it is never null here.
                StatusEvent(this, new FtpStatusEventArgs("Session {0}: {1}", mMyConnectionId, s));
            }
            catch(Exception ex)
            {
                try
                {
                    // Reports the failure once, not through this method, so a handler that
                    // throws cannot recurse. The inner catch stops a second failure from escaping
                    // to the caller.
                    StatusEvent(this, new FtpStatusEventArgs("Session {0}: {1}", mMyConnectionId, ex.Message));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// run session
        /// </summary>
        private void Run()
        {
            RaiseStatusEvent("FTP root folder is '" + mRootPath + "'");
            try
            {
                // One request per pass. Handlers send their own responses, so each case continues
                // straight to the next receive; only Disconnect, a null request or an exception
                // leaves the loop.
                for (; ; )
                {                    
                    RequestPacket req = mConnection.ReceiveRequest();
                    // A null request is taken as a lost connection and ends the session without
                    // sending a response.
                    if (req == null)
                    {
                        RaiseStatusEvent("null request, connection lost");
                        return;
                    }

                    switch (req.OpCode)
                    {
                        case ObexOpCode.Connect:
                            ProcessConnectionRequest(req);
                            continue;
                        case ObexOpCode.Disconnect:
                            RaiseStatusEvent("Get disconnect request");
                            // OK is sent before returning, and the finally block then closes the
                            // connection.
                            mConnection.SendResponse(ResponseCode.OK);
                            RaiseStatusEvent("Disconnect response sent");
                            return;
                        case ObexOpCode.SetPath:
                            ProcessSetPathRequest(req);
                            continue;
                        case ObexOpCode.Get:
                            RaiseStatusEvent("Recieved Get request, not Get_F request");
                            // Only final Get packets are served; a non-final Get is refused and
                            // the loop waits for the next request.
                            mConnection.SendResponse(ResponseCode.MethodNotAllowed);
                            RaiseStatusEvent("Multiple get is not allowed response sent");
                            continue;
                        case ObexOpCode.Get_F:
                            ProcessGetRequest(req);
                            continue;
                        case ObexOpCode.Put:
                            ProcessPutRequest(req);
                            continue;
                        case ObexOpCode.Put_F:
                            ProcessPutFRequest(req);
                            continue;
                        case ObexOpCode.Abort:
                            RaiseStatusEvent("Get abort request");
                            mConnection.SendResponse(ResponseCode.NotAcceptable);
                            RaiseStatusEvent("Abort is not acceptable sent");
                            continue;
                    }

                    // Reached only by opcodes without a case above, since every case either
                    // returns or continues.
                    RaiseStatusEvent("Unknown request, opcode = {0}", req.OpCode);
                    mConnection.SendResponse(ResponseCode.NotImplemented);
                    RaiseStatusEvent("Not implemented response sent");
                }
            }
            catch(Exception ex)
            {
                // The exception's full text, including its stack trace, is reported, and the
                // finally block still runs.
                string s = string.Format("Unhandler exception, exiting, {0}", ex);
                RaiseStatusEvent(s);
            }
            finally
            {
                // Runs on every exit path and leaves mConnection null once the session has ended.
                if (mConnection != null)
                {
                    mConnection.Close();
                }
                mConnection = null;
                RaiseStatusEvent("connection closed");
            }
        }

        /// <summary>
        /// process connect request
        /// </summary>
        /// <param name="req">request packet</param>
        private void ProcessConnectionRequest(RequestPacket req)
        {
            RaiseStatusEvent("Get connection request");

            // Direct cast: a Connect opcode carried by another packet type throws
            // InvalidCastException, which Run's catch turns into the end of the session.
            ConnectPacket connect_req = (ConnectPacket)req;
            ConnectResponsePacket resp = new ConnectResponsePacket(ResponseCode.OK);
            // Every connect response carries this session's ID, whether or not a target was named.
            resp.Add(new ConnectionIdHeader(mMyConnectionId));

            // When the client names a target, its value is echoed back unchanged in a Who header.
            // Without one, the connection is still accepted.
            TargetHeader target_h = req.Headers.Select<TargetHeader>();
            if (target_h != null)
            {
                resp.Add(new WhoHeader(target_h.Value));
            }
            else
            {
                RaiseStatusEvent("Connection has no target header");
            }

            // The client's maximum packet length is stored on the connection before the response
            // is sent.
            mConnection.MaxPacketSize = connect_req.MaxPacketLength;
            mConnection.SendPacket(resp);
            RaiseStatusEvent("Connected, packet size {0}", connect_req.MaxPacketLength);
        }

        /// <summary>
        /// process set path request
        /// </summary>
        /// <param name="req">request packet</param>
        private void ProcessSetPathRequest(RequestPacket req)
        {
            // BadRequest is the default, so a packet of the wrong type or a name with invalid
            // characters falls through to it.
            ResponseCode resp = ResponseCode.BadRequest;
            SetPathPacket setpath_req = req as SetPathPacket;
            if (setpath_req == null)
            {
                RaiseStatusEvent("SetPath opcode, but not SetPath request");
            }
            else if (setpath_req.DotDot)
            {
                // The stack holds only folders entered below the root. An empty stack means the
                // client is already at root, and a move to the parent is refused with NotFound.
                if (mFolderStack.Count > 0)
                {
                    mFolderStack.Pop();
                    RaiseStatusEvent("SetPath to parent");
                    resp = ResponseCode.OK;
                }
                else
                {
                    RaiseStatusEvent("SetPath to parent, already at root");
                    resp = ResponseCode.NotFound;
                }
            }
            else
            {
                // Takes the first Name header. A missing header gives null and an empty one gives
                // an empty string, and both mean go to root.
                string path = setpath_req.Headers.Where(h => h.ID == NameHeader.Name_ID).Select(h => ((NameHeader)h).Value).FirstOrDefault();
                if (string.IsNullOrEmpty(path))
                {
                    // go to root folder
                    mFolderStack.Clear();
                    resp = ResponseCode.OK;
                    RaiseStatusEvent("SetPath to root folder");
                }
                else if (path.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    // Directory separators are invalid file name characters, so only a single
                    // folder name gets past here; a name such as a\b is refused.
                    resp = ResponseCode.BadRequest;
                }
                else
                {
                    // SetPath does the remaining checks, the lookup and any folder creation, and
                    // it chooses the response code.
                    resp = SetPath(path, setpath_req.NoCreate);
                }
            }
            // Exactly one response is sent per SetPath request, whichever branch was taken.
            mConnection.SendResponse(resp);
        }

        /// <summary>
        /// set current path
        /// </summary>
        /// <param name="path">path name</param>
        /// <param name="no_create">specify create folder or not</param>
        /// <returns>response code</returns>
        private ResponseCode SetPath(string path, bool no_create)
        {
            try
            {
                DirectoryInfo current_dir = GetCurrentDir();
                // A name such as '..' passes the character check but combines to the parent of the
                // current folder, so it is refused here with BadRequest.
                if (!IsBelowFolder(current_dir.FullName, Path.Combine(current_dir.FullName, path)))
                {
                    RaiseStatusEvent("SetPath: '{0}' is not a sub folder", path);
                    return ResponseCode.BadRequest;
                }
                // The name is used as a search pattern within the current folder. The folder is
                // entered only when exactly one directory matches; with no match it may be created
                // below.
                DirectoryInfo[] dirs = current_dir.GetDirectories(path);
                if (dirs.Length == 1)
                {
                    // The client's text is pushed as given, and GetCurrentDir later rebuilds the
                    // path from these names.
                    mFolderStack.Push(path);
                    RaiseStatusEvent("SetPath to '{0}'", path);
                    return ResponseCode.OK;
                }
                else if (!no_create)
                {
                    // With no existing match and creation allowed, the folder is created and
                    // entered in one step.
                    string new_path = Path.Combine(current_dir.FullName, path);
                    Directory.CreateDirectory(new_path);
                    mFolderStack.Push(path);
                    RaiseStatusEvent("SetPath: '{0}' created", path);
                    return ResponseCode.OK;
                }
                else
                {
                    RaiseStatusEvent("SetPath: '{0}' no found, no create", path);
                    return ResponseCode.NotFound;
                }
            }
            catch(Exception ex)
            {
                // Failures while listing or creating turn into InternalServerError instead of
                // ending the session.
                RaiseStatusEvent("Set path request, exception {0}", ex.Message);
                return ResponseCode.InternalServerError;
            }
        }

        /// <summary>
        /// get current directory
        /// </summary>
        /// <returns>directory information</returns>
        private DirectoryInfo GetCurrentDir()
        {
            string dir_path = mRootPath;
            // Stack.ToArray returns the most recently pushed name first, so the loop walks
            // backwards to join names from the root downwards. After pushing 'a' and then 'b', the
            // array is ['b','a'] and the result is root\a\b.
            string[] folders = mFolderStack.ToArray();
            for (int i = folders.Length-1; i >= 0; --i)
            {
                dir_path = Path.Combine(dir_path, folders[i]);
            }
            return new DirectoryInfo(dir_path);
        }

        /// <summary>
        /// check that a path lies below a folder
        /// </summary>
        /// <param name="folder">folder path</param>
        /// <param name="path">path to check</param>
        /// <returns>true if path is inside folder</returns>
        private static bool IsBelowFolder(string folder, string path)
        {
            // The base always ends in exactly one separator, so a sibling such as C:\rootx cannot
            // match C:\root. GetFullPath resolves '..' segments before the comparison.
            string base_path = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full_path = Path.GetFullPath(path);
            // The length test excludes the folder itself. For folder C:\root the base is C:\root\
            // (8 chars): C:\root\a gives true, C:\root gives false (7 chars), and C:\root\..\x
            // becomes C:\x and gives false. Case is ignored.
            return full_path.Length > base_path.Length && full_path.StartsWith(base_path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// process get request
        /// </summary>
        /// <param name="req">request packet</param>
        private void ProcessGetRequest(RequestPacket req)
        {
            TypeHeader type_h = null;
            NameHeader name_h = null;
            // If a header kind appears more than once, the last one wins.
            foreach (Header h in req.Headers)
            {
                if (h.ID == TypeHeader.Type_ID)
                {
                    type_h = h as TypeHeader;
                }
                else if (h.ID == NameHeader.Name_ID)
                {
                    name_h = h as NameHeader;
                }
            }

            // A Type header decides the request. A folder-listing type, compared without case, is
            // served; any other type is refused even when a Name is present.
            if (type_h != null)
            {
                if (string.Compare("x-obex/folder-listing", type_h.Value, true) == 0)
                {
                    ProcessGetFolderListingRequest(name_h == null ? null : name_h.Value);
                    return;
                }
            }
            else if (name_h != null)
            {
                // Without a Type header, a Name asks for a file in the current folder.
                ProcessGetFileRequest(name_h.Value);
                return;
            }

            // Reached for an unknown type, or when neither header is present.
            RaiseStatusEvent("Bad get request");
            mConnection.SendResponse(ResponseCode.BadRequest);
        }

        /// <summary>
        /// Process get file request
        /// </summary>
        /// <param name="filename">file name</param>
        private void ProcessGetFileRequest(string filename)
        {
            // An empty name is refused early, because combined with the folder it would name the
            // folder itself.
            if (filename.Length == 0)
            {
                RaiseStatusEvent("Get file, name is empty");
                mConnection.SendResponse(ResponseCode.BadRequest);
                return;
            }

            // Rejects a name carrying a separator or any other invalid character before the path
            // is built.
            if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                RaiseStatusEvent("Get file, filename has invalid char");
                mConnection.SendResponse(ResponseCode.BadRequest);
                return;
            }

            DirectoryInfo current_dir = GetCurrentDir();
            string path = Path.Combine(current_dir.FullName, filename);
            // '..' still passes the character check, so the combined path is checked to lie inside
            // the current folder.
            if (!IsBelowFolder(current_dir.FullName, path))
            {
                RaiseStatusEvent("Get file, filename is not in current folder");
                mConnection.SendResponse(ResponseCode.BadRequest);
                return;
            }

            if (File.Exists(path))
            {
                // The whole file is read into one array sized from its length and handed to the
                // connection in a single call.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    int bl = (int)fs.Length;
                    byte[] b = new byte[bl];
                    fs.Read(b, 0, bl);
                    RaiseStatusEvent("sending data from file '{0}'", filename);
                    mConnection.SendGetResponse(filename, b);
                    RaiseStatusEvent("send file '{0}' done", filename);
                }
            }
            else
            {
                // A missing file gets NotFound, and so does a directory with that name, since
                // File.Exists is false for directories.
                RaiseStatusEvent("Get file '{0}' not found", path);
                mConnection.SendResponse(ResponseCode.NotFound);
            }
        }

        /// <summary>
        /// Process get folder listing request
        /// </summary>
        /// <param name="name">folder name</param>
        private void ProcessGetFolderListingRequest(string name)
        {
            RaiseStatusEvent("Get folder listing of '{0}'", name ?? "null");

            DirectoryInfo current_dir = GetCurrentDir();
            if (!string.IsNullOrEmpty(name))
            {
                // Unlike SetPath, this checks only invalid path characters, so the name may
                // contain separators and list a deeper folder. Rooted names are refused outright.
                if (name.IndexOfAny(Path.GetInvalidPathChars()) != -1 || Path.IsPathRooted(name))
                {
                    RaiseStatusEvent("Get folder listing, name is not a sub folder");
                    mConnection.SendResponse(ResponseCode.BadRequest);
                    return;
                }
                string new_path = Path.Combine(current_dir.FullName, name);
                // '..' segments are resolved in IsBelowFolder, so the target must still lie below
                // the current folder.
                if (!IsBelowFolder(current_dir.FullName, new_path))
                {
                    RaiseStatusEvent("Get folder listing, name is not a sub folder");
                    mConnection.SendResponse(ResponseCode.BadRequest);
                    return;
                }
                // Listing a named subfolder does not change mFolderStack, so the session's current
                // folder stays where it was.
                current_dir = new DirectoryInfo(new_path);
            }
            else
            {
                // The empty string is sent back as the response name when no folder was named.
                name = string.Empty;
            }

            // The NotFound branch covers both the current folder and a named folder that doesn't
            // exist.
            if (current_dir.Exists)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Encoding = Encoding.UTF8;
                    // The writer targets the memory stream, and the whole document is built there
                    // before anything is sent.
                    XmlWriter writer = XmlWriter.Create(ms, settings);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("folder-listing");

                    // The parent entry depends on the session's own position, not on the listed
                    // folder, so it appears whenever the session is below root.
                    if (mFolderStack.Count != 0)
                    {
                        //parent
                        writer.WriteStartElement("parent-folder");
                        writer.WriteEndElement();
                    }

                    // Folders are written before files. Each timestamp is local time written as
                    // four-digit year, month, day, 'T', then 24-hour hour, minutes and seconds.
                    DirectoryInfo[] dirs = current_dir.GetDirectories();
                    foreach (DirectoryInfo di in dirs)
                    {
                        writer.WriteStartElement("folder");
                        writer.WriteAttributeString("name", di.Name);
                        // Starting a new attribute, or ending the element, closes the one opened
                        // before it, so each WriteValue fills the attribute started just above it.
                        writer.WriteStartAttribute("created");
                        writer.WriteValue(di.CreationTime.ToString("yyyyMMddTHHmmss"));
                        writer.WriteStartAttribute("modified");
                        writer.WriteValue(di.LastWriteTime.ToString("yyyyMMddTHHmmss"));
                        writer.WriteStartAttribute("accessed");
                        writer.WriteValue(di.LastAccessTime.ToString("yyyyMMddTHHmmss"));
                        writer.WriteEndElement();
                    }
                    {
                        FileInfo[] files = current_dir.GetFiles();
                        foreach (FileInfo fi in files)
                        {
                            writer.WriteStartElement("file");
                            writer.WriteAttributeString("name", fi.Name);
                            writer.WriteStartAttribute("size");
                            // The size is the file length in bytes.
                            writer.WriteValue(fi.Length);
                            writer.WriteStartAttribute("created");
                            writer.WriteValue(fi.CreationTime.ToString("yyyyMMddTHHmmss"));
                            writer.WriteStartAttribute("modified");
                            writer.WriteValue(fi.LastWriteTime.ToString("yyyyMMddTHHmmss"));
                            writer.WriteStartAttribute("accessed");
                            writer.WriteValue(fi.LastAccessTime.ToString("yyyyMMddTHHmmss"));
                            writer.WriteEndElement();
                        }

                        // Closes folder-listing. Close flushes the writer into the memory stream
                        // before its length is read.
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Close();

                        // GetBuffer returns the whole internal buffer, which can be longer than
                        // the data. Trimming Capacity to Length first makes the array hold exactly
                        // the written bytes.
                        ms.Capacity = (int)ms.Length;
                        byte[] b = ms.GetBuffer();
                        string listing = Encoding.UTF8.GetString(b);
                        // The decoded text only goes to the trace log; the raw bytes are what gets
                        // sent.
                        TraceLog.LogNoFilter(listing);

                        RaiseStatusEvent("sending folder listing of '{0}'", current_dir.FullName);
                        mConnection.SendGetResponse(name, b);
                        RaiseStatusEvent("folder listing sent");
                    }
                }
            }
            else
            {
                RaiseStatusEvent("Get folder listing of '{0}', not found", name);
                mConnection.SendResponse(ResponseCode.NotFound);
            }
        }

        /// <summary>
        /// process put request
        /// </summary>
        /// <param name="req">request packet</param>
        private void ProcessPutRequest(RequestPacket req)
        {
            try
            {
                // A Put opcode on another packet type gets BadRequest, not the cast exception used
                // for Connect.
                PutPacket put_req = req as PutPacket;
                if (put_req == null)
                {
                    mConnection.SendResponse(ResponseCode.BadRequest);
                    RaiseStatusEvent("Put request mismatch packet");
                    return;
                }

                // GetPutPathname sends its own BadRequest and returns null on failure, so nothing
                // more is sent here.
                string path = GetPutPathname(req);
                if (path != null)
                {
                    // Only a non-null result from the connection is written, and it replaces any
                    // existing file.
                    byte[] data = mConnection.ContinuePutResponse(put_req);
                    if (data != null)
                    {

                        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            fs.Write(data, 0, data.Length);
                        }
                        mConnection.SendResponse(ResponseCode.OK);
                        RaiseStatusEvent("Put request, {0} bytes written to file {1}", data.Length, path);
                    }
                    else
                    {
                        // No response is sent from this branch.
                        RaiseStatusEvent("Put request, incomplete");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including writing the file, is answered with InternalServerError,
                // and the request loop keeps running.
                mConnection.SendResponse(ResponseCode.InternalServerError);
                RaiseStatusEvent("Put request, exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// process put F request
        /// </summary>
        /// <param name="req">request packet</param>
        private void ProcessPutFRequest(RequestPacket req)
        {
            try
            {
                PutPacket putf_req = req as PutPacket;
                if (putf_req == null)
                {
                    mConnection.SendResponse(ResponseCode.BadRequest);
                    RaiseStatusEvent("PutF request mismatch packet");
                    return;
                }

                string path = GetPutPathname(req);
                if (path != null)
                {
                    // The whole body comes from this one packet's End-of-Body header. With no such
                    // header, the request becomes a delete.
                    byte[] data = req.Headers.Where(h => h.ID == EndOfBodyHeader.End_Of_Body_ID).Select(h => ((EndOfBodyHeader)h).Value).FirstOrDefault();
                    // An End-of-Body header with zero bytes is not null, so it creates or empties
                    // the file rather than deleting it.
                    if (data != null)
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            fs.Write(data, 0, data.Length);
                        }
                        mConnection.SendResponse(ResponseCode.OK);
                        RaiseStatusEvent("PutF request, {0} bytes written to file {1}", data.Length, path);
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                        mConnection.SendResponse(ResponseCode.OK);
                        RaiseStatusEvent("PutF request, deleted file '{0}'", path);
                    }
                    else if (Directory.Exists(path))
                    {
                        // Directories are deleted recursively, together with all their contents.
                        Directory.Delete(path, true);
                        mConnection.SendResponse(ResponseCode.OK);
                        RaiseStatusEvent("PutF request, deleted directory '{0}'", path);
                    }
                    else
                    {
                        RaiseStatusEvent("PutF request, (deleted) '{0}' not found", path);
                        mConnection.SendResponse(ResponseCode.NotFound);
                    }
                }
            }
            catch (Exception ex)
            {
                mConnection.SendResponse(ResponseCode.InternalServerError);
                RaiseStatusEvent("PutF request, exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// prepare put file
        /// </summary>
        /// <param name="req">request packet</param>
        /// <returns>path name</returns>
        private string GetPutPathname(RequestPacket req)
        {
            // The first Name header names the target.
            string filename = req.Headers.Where(h => h.ID == NameHeader.Name_ID).Select(h => ((NameHeader)h).Value).FirstOrDefault();
            // Each failure sends BadRequest from here and returns null, so callers only need to
            // stop.
            if (filename == null)
            {
                mConnection.SendResponse(ResponseCode.BadRequest);
                RaiseStatusEvent("Put request, no filename");
                return null;
            }

            if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                mConnection.SendResponse(ResponseCode.BadRequest);
                RaiseStatusEvent("Put request, filename has invalid char");
                return null;
            }

            DirectoryInfo current_dir = GetCurrentDir();
            string path_name = Path.Combine(current_dir.FullName, filename);
            // An empty name passes both checks above but combines to the current folder itself,
            // which is refused because the path is no longer than the base. '..' is refused the
            // same way.
            if (!IsBelowFolder(current_dir.FullName, path_name))
            {
                mConnection.SendResponse(ResponseCode.BadRequest);
                RaiseStatusEvent("Put request, filename is not in current folder");
                return null;
            }
            return path_name;
        }
    }
}
