/*
 * Runs one FTP control session over an accepted TcpClient and answers each command by calling the
 * IMFS storage service and HTTP transfers. StartProcessing sends the greeting and allows three
 * USER/PASS attempts through UserLoginAndAuthentication. It then reads lines with ReadControl and
 * dispatches on the upper-cased verb until QUIT or an empty line. Session state lives in fields
 * that the commands read and update: the authentication token, the current directory, the transfer
 * type and the active (PORT) or passive (PASV) data endpoint. A PORT or PASV is therefore needed
 * before LIST, NLST, RETR or STOR open a data connection through GetClientConnection. File
 * commands build absolute paths from the current directory and pass them through
 * AllowAccessToDirectory before calling the storage service with the session token, and
 * QuitAndKillThread closes the sockets and the log at the end.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using GalriFenServerLogInterface;

namespace GalriFen
{
    public class FTPServerControl
    {
        /// <summary>
        /// Transfer mode chosen by TYPE. Ascii is the default value of an unset field, so a new
        /// session sends files through the character path of RetrieveFile until TYPE changes it.
        /// </summary>
        public enum FtpType
        {
            Ascii,
            Binary,
            Image
        }

        /// <summary>
        /// Static counter shared by every session. Each PASV attempt increments it atomically, so
        /// the first listener tries port 3501, later ones climb upward, and no two sessions get the
        /// same number.
        /// </summary>
        private static int passivePort = 3500;
        private TcpClient client;
        /// <summary>
        /// Address and port from the last accepted PORT command; GetClientConnection connects to
        /// them when passive is false.
        /// </summary>
        private string clientIP;
        private int clientPort;
        /// <summary>
        /// Empty until login succeeds, then holds the absolute directory the client is in. It is
        /// replaced only after the storage service has listed the new path without error.
        /// </summary>
        private string currentDirectory = "";
        private FtpType type;
        private TcpListener passiveSocket;
        /// <summary>
        /// True after PASV and false after PORT; it decides which side opens the data connection.
        /// </summary>
        private bool passive;
        /// <summary>
        /// Null until login succeeds. ReadControl and WriteControl log traffic only once it is set,
        /// and every storage call passes its SessionToken.
        /// </summary>
        private Authentication clientAuthenticationToken;
        private LogOutput logOutput;

        /// <summary>
        /// Takes an already accepted control connection and the log to write to; nothing is sent
        /// until StartProcessing runs.
        /// </summary>
        public FTPServerControl(TcpClient client, LogOutput logOutput)
        {
            this.client = client;
            this.logOutput = logOutput;
        }

        /// <summary>
        /// Reads two control lines, expecting USER and then PASS, and accepts any line that merely
        /// contains the verb. The name and the password are the text after the first space, so
        /// "USER bob" gives "bob". It replies 530 if either verb is missing, if Authenticate
        /// returns null, or if ChangeDirectory cannot enter the home directory, so a user whose
        /// home folder cannot be listed cannot log in.
        /// </summary>
        public bool UserLoginAndAuthentication()
        {
            // Read both username they will be 
            // sent on two different lines
            string username;
            string password;

            // Read username information from client
            string data = ReadControl();

            if (data.ToUpper().IndexOf("USER") < 0)
            {
                WriteControl("530 Login incorrect");
                return false;
            }
            username = data.Substring(data.IndexOf(" ") + 1, data.Length - data.IndexOf(" ") - 1);
            WriteControl("331 User " + username + " okay, need password.");

            // Read password information from client
            data = ReadControl();
            if (data.ToUpper().IndexOf("PASS") < 0)
            {
                WriteControl("530 Login incorrect");
                return false;
            }
            password = data.Substring(data.IndexOf(" ") + 1, data.Length - data.IndexOf(" ") - 1);

            // Attempt to authenticate user
            clientAuthenticationToken = Authentication.Authenticate(username, password);
            if (clientAuthenticationToken == null)
            {
                WriteControl("530 Login incorrect");
                logOutput.WriteLine("SECURITY:login incorrect:username=" + username);
                return false;
            }

            // Change directory to home directory of client
            if (!ChangeDirectory(clientAuthenticationToken.HomeDirectory))
            {
                WriteControl("530 Unable to change to specified home directory");
                logOutput.WriteLine("SECURITY:login incorrect:username=" + username);
                return false;
            }

            // User authentication has succeeded
            WriteControl("230 Logged in.");

            return true;
        }

        /// <summary>
        /// Start sending and reciving encoded messages.
        /// This method will not exit until a 'QUIT' command or
        /// end of socket stream is found.
        /// </summary>
        public void StartProcessing()
        {
            //--
            // Send welcome message        
            //--
            string ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
            // The greeting carries the first address that DNS returns for this host's name.
            string buf = "220 " + ip + " MELVAVEL FTP Proxy Server ready.";

            WriteControl(buf);

            //--
            // Login to client
            //--
            int numberLoginRetries = 3;
            // Allows up to three attempts on the same connection; each failed attempt has already
            // sent its own 530 reply.
            while (numberLoginRetries > 0)
            {
                if (!UserLoginAndAuthentication())
                {
                    numberLoginRetries--;
                }
                else
                {
                    break;
                }
            }
            // The counter reaches zero only after three failures; the socket is then closed
            // without a 221 goodbye.
            if (numberLoginRetries == 0)
            {
                QuitAndKillThread(false);
                return;
            }

            //--
            // Read ftp commands
            //--
            buf = ReadControl();
            // Ends when a line starts with QUIT or when ReadControl returns an empty string, which
            // it does on a closed socket or a read error.
            while (buf.ToUpper().IndexOf("QUIT") != 0 && buf.Length != 0)
            {
                // parse ftp command
                string command;
                string parameter;
                // The verb is upper-cased for the switch while the parameter keeps its case. With
                // no space the parameter is null, so commands that expect a name receive null.
                if (buf.IndexOf(" ") > 0)
                {
                    command = buf.Substring(0, buf.IndexOf(" ")).ToUpper();
                    parameter = buf.Substring(buf.IndexOf(" ") + 1);
                }
                else
                {
                    command = buf.ToUpper();
                    parameter = null;
                }

                switch (command)
                {
                    case "PORT":
                        // get client ip address(es) & port
                        string[] ips = buf.Split(',');
                        // "PORT h1,h2,h3,h4,p1,p2" splits into six pieces; fewer cannot hold four
                        // address bytes and two port bytes.
                        if (ips.Length < 6)
                        {
                            //--
                            // Parameters are to few to contain ip & port.
                            //--
                            WriteControl("550 Invalid arguments.");
                            break;
                        }
                        else
                        {
                            //--
                            // Parameters contain ip & port.
                            //--
                            string portpara = buf.Substring(buf.IndexOf(" ") + 1, buf.Length - buf.IndexOf(" ") - 1);
                            portpara = portpara.Replace(',', '.');
                            string portIP = PortParseIP(portpara);
                            // Only the control connection's own peer address is accepted as a data
                            // target. A PORT naming another host gets 504, and the previous
                            // endpoint stays in effect.
                            if (portIP != ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString())
                            {
                                WriteControl("504 Data connections go to the client's own address only.");
                                break;
                            }
                            clientIP = portIP;
                            clientPort = PortParsePort(portpara);
                            // Switching to active mode leaves an earlier passive listener open
                            // until the next PASV or the end of the session.
                            passive = false;
                            WriteControl("200 Port command okay. " + clientIP + ":" + clientPort.ToString());
                        }
                        break;
                    case "TYPE":
                        // Searches the whole line, but "TYPE" itself holds none of A, B or I, so
                        // the letter comes from the parameter, tested in the order A, B, I. "TYPE
                        // I" selects Image, and anything else, such as "TYPE L 8", falls back to
                        // Binary.
                        if (buf.IndexOf("A") > 0)
                        {
                            type = FtpType.Ascii;
                        }
                        else if (buf.IndexOf("B") > 0)
                        {
                            type = FtpType.Binary;
                        }
                        else if (buf.IndexOf("I") > 0)
                        {
                            type = FtpType.Image;
                        }
                        else
                        {
                            type = FtpType.Binary;
                        }
                        WriteControl("200 Type set to " + GetDataType());
                        break;
                    case "LIST":
                        // list files in the current directory
                        // this directory is the one returned by the PWD
                        // function
                        ListDirectory(currentDirectory);
                        WriteControl("226 Listing completed.");
                        break;
                    // Sends the same long-format listing as LIST rather than bare names.
                    case "NLST":
                        ListDirectory(currentDirectory);
                        WriteControl("226 Name list completed.");
                        break;
                    case "PASV":
                        
                        //-------------------------
                        // passive connection
                        // client connects to one of these random ports.
                        // if that port is already in use a new one is tried.
                        //-------------------------
                        bool ok = false;
                        int port = 0;
                        // A listener from an earlier PASV is stopped first, so a session holds at
                        // most one passive port.
                        if (passiveSocket != null)
                            passiveSocket.Stop();
                        while (!ok)
                        {
                            try
                            {
                                // The loop keeps taking new numbers from the shared counter until
                                // a listener starts without throwing.
                                port = Interlocked.Increment(ref passivePort);
                                // A missing or empty BindAddress setting listens on every local
                                // interface; otherwise the listener binds to that address, which
                                // must parse as an IP.
                                string bindIPAddress = System.Configuration.ConfigurationManager.AppSettings["BindAddress"];
                                if (String.IsNullOrEmpty(bindIPAddress))
                                    passiveSocket = new TcpListener(IPAddress.Any, port);
                                else
                                    passiveSocket = new TcpListener(IPAddress.Parse(bindIPAddress), port);

                                passive = true;
                                passiveSocket.Start();
                                ok = true;
                            }
                            catch (Exception e)
                            {
                                logOutput.WriteLine("Could not attach passive socket to port \"" + port);
                                ok = false;
                                // The catch advances the shared counter once more, so the next
                                // attempt skips an extra port number.
                                Interlocked.Increment(ref passivePort);
                            }
                        }
                        // The advertised address is the host's first DNS address, not the
                        // BindAddress setting, encoded together with the port by
                        // GetPasvConnectionString.
                        WriteControl("227 Entering Passive Mode (" +
                            GetPasvConnectionString(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString(), port) + ")");
                        break;
                    case "CWD":
                        // change current working directory
                        if (parameter != null)
                        {
                            // ChangeDirectoryCwd handles the absolute, relative and ".." forms and
                            // leaves currentDirectory unchanged on failure.
                            if (ChangeDirectoryCwd(parameter))
                            {
                                WriteControl("250 \"" + currentDirectory + "\" is new cwd.");
                            }
                            else
                            {
                                WriteControl("550 No such directory");
                            }
                        }
                        else
                        {
                            WriteControl("550 No such directory");
                        }
                        break;
                    // Drops the last path segment, so "/a/b" becomes "/a". From "/a" the result is
                    // empty, which ChangeDirectory turns into "/".
                    case "CDUP":
                        // change Directory UP
                        if (ChangeDirectory(currentDirectory.Substring(0, currentDirectory.LastIndexOf("/"))))
                        {
                            WriteControl("250 \"" + currentDirectory + "\" is new cwd.");
                        }
                        else
                        {
                            WriteControl("550 No such directory");
                        }
                        break;
                    case "PWD":
                        // print working directory
                        WriteControl("257 \"" + currentDirectory + "\" is cwd.");
                        break;
                    case "SYST":
                        // print operating system
                        WriteControl("215 " + Environment.OSVersion.VersionString);
                        break;
                    // Uses the type last set by TYPE. The 150 reply is sent inside RetrieveFile
                    // when the data connection opens, and any failure there, including a refused
                    // path, gets 550.
                    case "RETR":
                        // client wants to download a file
                        if (RetrieveFile(parameter, type))
                        {
                            WriteControl("226 Transfer completed.");
                        }
                        else
                        {
                            WriteControl("550 No such file or directory");
                        }
                        break;
                    // The next control line is read here rather than in the main loop, so RNTO
                    // must come directly after. The source is the RNFR parameter, and the target
                    // is the text after the first space of the RNTO line.
                    case "RNFR":
                        // client requests file rename from-to
                        WriteControl("350 Requested file action pending further information.");
                        buf = ReadControl();
                        if (buf.ToUpper().IndexOf("RNTO") >= 0)
                        {
                            if (MoveFile(parameter, buf.Substring(buf.IndexOf(" ") + 1)))
                            {
                                WriteControl("250 File Moved.");
                            }
                            else
                            {
                                WriteControl("550 File Move Failed");
                            }
                        }
                        else
                        {
                            WriteControl("503 Bad sequence of commands.");
                        }
                        break;
                    // An RNTO that reaches the main loop had no RNFR immediately before it.
                    case "RNTO":
                        WriteControl("503 Bad sequence of commands.");
                        break;
                    // Every STOR failure, whatever its cause, is reported as 550 "No such
                    // directory".
                    case "STOR":
                        // client wants to upload a file
                        if (UploadFile(parameter, type))
                        {
                            WriteControl("226 Transfer completed.");
                        }
                        else
                        {
                            WriteControl("550 No such directory");
                        }
                        break;
                    case "DELE":
                        // delete a file
                        if (DeleteFile(parameter))
                        {
                            WriteControl("250 Deleted.");
                        }
                        else
                        {
                            WriteControl("550 No such file or directory");
                        }
                        break;
                    case "RMD":
                        // delete a directory
                        if (DeleteDirectory(parameter))
                        {
                            WriteControl("250 Deleted.");
                        }
                        else
                        {
                            WriteControl("550 No such file or directory");
                        }
                        break;
                    case "MKD":
                        // creates a directory
                        if (CreateDirectory(parameter))
                        {
                            // The reply quotes the parameter as given, not the joined path that
                            // was created.
                            WriteControl("257 \"" + parameter + "\" directory created.");
                        }
                        else
                        {
                            WriteControl("521 A file by that pathname already exists");
                        }
                        break;
                    case "NOOP":
                        // no operation is performed
                        WriteControl("200 NOOP okay.");
                        break;
                    default:
                        // command hasn't been implemented
                        WriteControl("502 " + command + " not implemented.");
                        break;
                }
                
                buf = ReadControl();

                if (buf == null)
                {
                    buf = "";
                }
            }

            // Reached on QUIT or end of stream; a 221 is sent only if the socket is still
            // connected.
            QuitAndKillThread(true);
        }

        /// <summary>
        /// Handles two forms and returns false when a path check fails or the storage call throws.
        /// A source containing "/" is treated as a path and moved into the folder part of the
        /// destination. A bare source name is taken from the current directory and renamed to the
        /// destination.
        /// </summary>
        private bool MoveFile(string srcFile, string destFile)
        {
            // check if this is a restricted home directory

            if (srcFile.IndexOf("/") >= 0 || srcFile.IndexOf("..") >= 0)
            {
                // The check covers the source's parent folder, so "/a/b.txt" checks "/a". A source
                // with ".." and no "/" is checked whole, and AllowAccessToDirectory refuses
                // anything containing "..".
                if (!AllowAccessToDirectory(srcFile.LastIndexOf("/") >= 0 ? srcFile.Substring(0, srcFile.LastIndexOf("/")) : srcFile))
                {
                    return false;
                }
            }

            try
            {
                if (srcFile.IndexOf("/") >= 0)
                {
                    // The destination folder is everything before the last "/": "/x/y.txt" gives
                    // "/x", and "/y.txt" gives "", which is treated as root.
                    string destFolder = destFile.Substring(0, destFile.LastIndexOf("/"));
                    if (string.IsNullOrEmpty(destFolder))
                        destFolder = "/";
                    if (!AllowAccessToDirectory(destFolder))
                    {
                        return false;
                    }
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    // Only destFolder reaches MoveFiles; the name part of destFile is not passed
                    // on.
                    imfs.MoveFiles(clientAuthenticationToken.SessionToken, new string[] { srcFile }, destFolder);
                    return true;
                }
                else
                {
                    // For example, current directory "/docs" and "a.txt" give "/docs/a.txt"; at
                    // root the result is "/a.txt".
                    string fullSrcPath = "/" + srcFile;
                    if (currentDirectory != "/")
                    {
                        fullSrcPath = currentDirectory + fullSrcPath;
                    }
                    // The destination is checked only when it holds "/" or "..", and it is passed
                    // to RenameFile as written.
                    if (destFile.IndexOf("/") >= 0 || destFile.IndexOf("..") >= 0)
                    {
                        if (!AllowAccessToDirectory(destFile))
                        {
                            return false;
                        }
                    }
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    imfs.RenameFile(clientAuthenticationToken.SessionToken, fullSrcPath, destFile);
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            } 
        }

        /// <summary>
        /// With writeGoodbye it sends 221 if the socket is still connected and then closes it;
        /// without, it closes the socket silently. Either way it then stops any passive listener
        /// and logs and closes the log output. ReadControl and WriteControl also call it on socket
        /// errors, so it can run more than once in a session.
        /// </summary>
        private void QuitAndKillThread(bool writeGoodbye)
        {
            // Close the network stream and the socket
            if (client != null)
            {
                if (writeGoodbye)
                {
                    if (client.Connected)
                    {
                        WriteControl("221 Goodbye!");
                    }
                    client.Close();
                }
            }

            // Just close the socket after an communication problem.
            if (client != null)
            {
                if (!writeGoodbye)
                {
                    client.Close();
                }
            }

            // Close the passive data socket
            try
            {
                if (passiveSocket != null)
                {
                    passiveSocket.Stop();
                }
                logOutput.WriteLine("Connection closed.");
                logOutput.Close();
            }
            catch (Exception ee)
            {
                // Reached if stopping the listener or closing the log throws; the username comes
                // from the token set at login.
                logOutput.WriteLine("An exception occured.");
                logOutput.WriteLine("Client details:");
                logOutput.WriteLine(" username: " + clientAuthenticationToken.Username);
                logOutput.WriteLine(" currentDirectory: " + currentDirectory);
            }
        }

        /// <summary>
        /// Paths containing "/" are passed as written, and so is a bare name at root. Otherwise the
        /// name is joined to the current directory, so "new" in "/docs" gives "/docs/new". Any
        /// exception from the storage call returns false, which MKD reports as 521.
        /// </summary>
        private bool CreateDirectory(string directory)
        {
            // check if this is a restricted home directory

            if (directory.IndexOf("/") >= 0 || directory.IndexOf("..") >= 0)
            {
                // Only names with "/" or ".." are checked; a bare name stays inside the current
                // directory, which was checked when it was entered.
                if (!AllowAccessToDirectory(directory))
                {
                    return false;
                }
            }
            
            try
            {
                if (directory.IndexOf("/") >= 0 || currentDirectory == "/")
                {
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    imfs.CreateFolders(clientAuthenticationToken.SessionToken, new string[] { directory });
                    return true;
                }
                else
                {
                    string fullpath = currentDirectory + "/" + directory;
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    imfs.CreateFolders(clientAuthenticationToken.SessionToken, new string[] { fullpath });
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Paths containing "/" are deleted as written. A bare name is joined to the current
        /// directory, except at root, where it is passed without a leading slash. Any exception
        /// returns false, reported as 550.
        /// </summary>
        private bool DeleteDirectory(string directory)
        {
            // check if this is a restricted home directory

            if (directory.IndexOf("/") >= 0 || directory.IndexOf("..") >= 0)
            {
                if (!AllowAccessToDirectory(directory))
                {
                    return false;
                }
            }
            
            try
            {
                if (directory.IndexOf("/") >= 0)
                {
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    imfs.DeleteFolders(clientAuthenticationToken.SessionToken, new string[] { directory });
                    return true;
                }
                else
                {
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    if (currentDirectory != "/")
                    {
                        imfs.DeleteFolders(clientAuthenticationToken.SessionToken, new string[] { currentDirectory + "/" + directory });
                    }
                    else
                    {
                        imfs.DeleteFolders(clientAuthenticationToken.SessionToken, new string[] { directory });
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the parent folder of a path rather than the file itself. A bare name is joined
        /// with a leading "/", so "a.txt" in "/docs" gives "/docs/a.txt" and at root gives
        /// "/a.txt". Any exception returns false.
        /// </summary>
        private bool DeleteFile(string file)
        {
            // check if this is a restricted home directory

            if (file.IndexOf("/") >= 0 || file.IndexOf("..") >= 0)
            {
                if (!AllowAccessToDirectory(file.LastIndexOf("/") >= 0 ? file.Substring(0, file.LastIndexOf("/")) : file))
                {
                    return false;
                }
            }
            
            try
            {
                if (file.IndexOf("/") >= 0)
                {
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    imfs.DeleteFiles(clientAuthenticationToken.SessionToken, new string[] { file });
                    return true;
                }
                else
                {
                    string fullpath = "/" + file;
                    if (currentDirectory != "/")
                    {
                        fullpath = currentDirectory + fullpath;
                    }
                    NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                    imfs.DeleteFiles(clientAuthenticationToken.SessionToken, new string[] { fullpath });
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the storage service for an upload node and points the transfer client at its
        /// UploadHost, then opens the data connection. It resolves a bare name against the current
        /// directory and checks access on the full file path. Received data is forwarded in pieces
        /// of at most 32 KiB, each copied into an exact-size array, until the client closes its
        /// side; a final AppendFile with an empty array and true follows.
        /// </summary>
        private bool UploadFile(string file, FtpType fileType)
        {
            NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
            NVXIMFS.StorageNode node = imfs.GetStorageNode(clientAuthenticationToken.SessionToken, 10000, null);

            VELDARIOTransfer.Transfer wtransfer = new VELDARIOTransfer.Transfer();
            System.UriBuilder wuri = new UriBuilder(wtransfer.Url);
            wuri.Host = node.UploadHost;
            wtransfer.Url = wuri.ToString();

            // check if this is a restricted home directory

            Socket dataSocket = GetClientConnection();
            // The data connection is already open here, so a refused path still gets a 150 reply
            // before the 550. The finally closes the socket on every path.
            try
            {
                if (file.IndexOf("/") < 0)
                {
                    if (currentDirectory == "/")
                    {
                        file = "/" + file;
                    }
                    else
                    {
                        file = currentDirectory + "/" + file;
                    }
                }
                 
                if (!AllowAccessToDirectory(file))
                {
                    return false;
                }

                byte[] recvByte = new byte[1024*32];
                int bytesRead;
                // Receive returns 0 once the client shuts down its sending side, which is how the
                // end of a STOR upload is detected.
                while ((bytesRead = dataSocket.Receive(recvByte)) > 0)
                {
                    byte[] tmpRecvByte = new byte[bytesRead];
                    System.Array.Copy(recvByte, tmpRecvByte, bytesRead);
                    wtransfer.AppendFile(node.UploadToken, file, tmpRecvByte, false);
                }
                wtransfer.AppendFile(node.UploadToken, file, new byte[0], true);

                dataSocket.Shutdown(SocketShutdown.Both);
                dataSocket.Close();
                return true;
            }
            catch (Exception e)
            {
                logOutput.WriteLine("UploadFile failed on file \"" + file);
                return false;
            }
            finally
            {
                dataSocket.Close();
            }
        }

        /// <summary>
        /// Resolves the file against the current directory, checks access, and asks the storage
        /// service which hosts can serve the file. It then streams the HTTP download from the first
        /// host to the data connection. Any exception returns false, so RETR replies 550, and the
        /// finally closes both the socket and the download stream.
        /// </summary>
        private bool RetrieveFile(string file, FtpType fileType)
        {
            Socket dataSocket = GetClientConnection();
            Stream strmRead = null;

            //
            // open file and send
            //
            try
            {
                // A current directory ending in "/" (root) gets no extra separator: "a.txt" at "/"
                // gives "/a.txt", and at "/docs" gives "/docs/a.txt".
                string fullpath;
                if (file.IndexOf("/") >= 0)
                {
                    fullpath = file;
                }
                else if (currentDirectory[currentDirectory.Length - 1] == '/')
                {
                    fullpath = currentDirectory + file;
                }
                else
                {
                    fullpath = currentDirectory + '/' + file;
                }

                if (!AllowAccessToDirectory(fullpath))
                {
                    return false;
                }

                System.Net.WebClient downloadClient = new System.Net.WebClient();

                NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                string[] downloadHosts = imfs.GetDownloadNodes(clientAuthenticationToken.SessionToken, new string[] { fullpath });
                
                UriBuilder uri = new UriBuilder("http://node1.storage.example/");
                // Only the first returned host is used; the rest of the base URI is kept.
                uri.Host = downloadHosts[0];
                string downloadUrl = uri.ToString();

                // The download path joins the session token, the application name, the username
                // and the full path with "/".
                strmRead = downloadClient.OpenRead(downloadUrl
                    + clientAuthenticationToken.SessionToken 
                    + '/' + clientAuthenticationToken.AppName
                    + @"/" + clientAuthenticationToken.Username 
                    + @"/" + fullpath);

                // Binary and Image copy raw bytes; Ascii goes through the character reader below.
                if (fileType == FtpType.Binary || fileType == FtpType.Image)
                {
                    BinaryReader reader = new BinaryReader(strmRead);
                    Byte[] aryBuf = new byte[1024*32];
                    int intBytes;
                    // Reads at most 16 KiB per call into the 32 KiB buffer and sends exactly the
                    // number of bytes read.
                    while ((intBytes = reader.Read(aryBuf, 0, 1024*16)) > 0)
                    {
                        dataSocket.Send(aryBuf, intBytes, SocketFlags.None);
                    }
                }
                else
                {
                    // Latin-1 maps each byte to one char and back, so the file's bytes go out as they are.
                    Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
                    BinaryReader reader = new BinaryReader(strmRead, latin1);
                    char[] buf = new char[1024*32];
                    int intBytes;
                    while ((intBytes = reader.Read(buf, 0, 1024*16)) > 0)
                    {
                        // GetBytes encodes the whole char buffer, but only the first intBytes
                        // bytes are sent, and under Latin-1 those are exactly the chars just read.
                        dataSocket.Send(latin1.GetBytes(buf), intBytes, SocketFlags.None);
                    }
                }

                // Shutting down before Close lets the client see the end of the file on the data
                // connection.
                dataSocket.Shutdown(SocketShutdown.Both);
                dataSocket.Close();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                dataSocket.Close();
                if (strmRead != null)
                    strmRead.Close();
            }
        }

        /// <summary>
        /// Any ".." is refused for every user, and home-directory containment is added only when
        /// the token restricts the user. Callers pass either a directory or a full file path, and
        /// both are tested as plain strings.
        /// </summary>
        private bool AllowAccessToDirectory(string directory)
        {
            // Disallow parent directory references anywhere in the path
            if (directory.IndexOf("..") >= 0)
                return false;

            if (clientAuthenticationToken.RestrictHomeDirectory)
            {
                // The first N characters must be equal to "HomeDirectory"
                if (!IsInsideHomeDirectory(directory))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Requires the home directory as a prefix that ends at a path boundary. With home
        /// "/users/bob", both "/users/bob" and "/users/bob/x" pass. "/users/bobby" fails because
        /// the char after the prefix is 'b', and "/users" fails as too short. An empty home, or one
        /// ending in "/", accepts any path with that prefix.
        /// </summary>
        private bool IsInsideHomeDirectory(string path)
        {
            string home = clientAuthenticationToken.HomeDirectory;
            if (path.Length < home.Length)
                return false;
            if (path.Substring(0, home.Length) != home)
                return false;
            return home.Length == 0 || path.Length == home.Length
                || home[home.Length - 1] == '/' || path[home.Length] == '/';
        }

        /// <summary>
        /// Used at login and by CDUP, where an empty path means root. A one-item listing of the
        /// folder proves it exists, and currentDirectory is replaced only when that call succeeds,
        /// so a failure leaves the session where it was.
        /// </summary>
        private bool ChangeDirectory(string absoluteDirectory)
        {
            if (absoluteDirectory.Length == 0)
                absoluteDirectory = "/";

            // Just check if we are allowed to access this directory

            if (clientAuthenticationToken.RestrictHomeDirectory)
            {
                // The first N characters must be equal to "HomeDirectory"
                if (!IsInsideHomeDirectory(absoluteDirectory))
                    return false;
            }

            try
            {
                NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                imfs.ListFolder(clientAuthenticationToken.SessionToken, absoluteDirectory, 1, 1, "Name", true);

                currentDirectory = absoluteDirectory;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the target from four cases. "/" alone goes to the home directory when the user is
        /// restricted, or to root otherwise. Any other path containing "/" is absolute, minus a
        /// trailing "/". A name starting with ".." goes to the parent when not at root. Anything
        /// else is appended to the current directory. The result is then checked for "..", for home
        /// containment and by a one-item listing before currentDirectory changes.
        /// </summary>
        private bool ChangeDirectoryCwd(string directory)
        {
            // Disallow root level access when no user permissions
            // actually allow access only when there is 1+ characters after char 0
            if (directory.LastIndexOf("..") >= 1)
                return false;

            string newDirectory;

            // client selected ftp root or /
            if(directory.Length == 1 && directory[0] == '/')
            {
                if (clientAuthenticationToken.RestrictHomeDirectory)
                {
                    newDirectory = clientAuthenticationToken.HomeDirectory;
                }
                else
                {
                    newDirectory = "/";
                }
            }
            else if (directory.IndexOf("/") >= 0)
            {
                // If it is not ftp root then
                // As all directories are now stored as /xyz1/xyz2/ we can 
                // presume that this file is stored correctly. However we need to remove the last / char.
                if (directory[directory.Length - 1] == '/' && directory.Length > 1)
                {
                    directory = directory.Substring(0, directory.Length - 1);
                }

                newDirectory = directory;
            }
			else if(directory.Length >= 2 && directory[0] == '.' && directory[1] == '.' && currentDirectory.Length > 1)
			{
				// For example, "/a/b" gives "/a", while "/a" gives "", which becomes "/" below.
				newDirectory = currentDirectory.Substring(0, currentDirectory.LastIndexOf("/"));
            }
            else
            {
                // At root this yields "//docs" for "docs", and ".." at root yields "//..", which
                // the ".." check below refuses.
                newDirectory = currentDirectory + "/" + directory;
            }

            //--
            // <newDirectory> contains the directory to change to.
            //--
            if (newDirectory.Length == 0)
                newDirectory = "/";

            // Disallow ".." in middle of string
            if (newDirectory.IndexOf("..") >= 0)
                return false;

            if (clientAuthenticationToken.RestrictHomeDirectory)
            {
                //--
                // Desired directory must match home directory with
                // a length of at least home directory length. i.e the
                // first n chars of desired directory must equal the
                // home directory
                //--
                if (!IsInsideHomeDirectory(newDirectory))
                    return false;
            }

            try
            {
                // Collapses "//" to "/" after the home check; the collapsed form is what gets
                // stored as the current directory.
                if (newDirectory.IndexOf("//") >= 0)
                {
                    newDirectory = newDirectory.Replace("//", "/");
                }

                NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();
                imfs.ListFolder(clientAuthenticationToken.SessionToken, newDirectory, 1, 1, "Name", true);

                currentDirectory = newDirectory;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a Unix-style long listing over a new data connection, fetching the folder in pages
        /// of 500 sorted by name, with folders before files within each page. Each line carries
        /// fixed permissions and owner and the created date as "MMM dd HH:mm". Exceptions are not
        /// caught here and reach the caller, but the finally still shuts down the data socket.
        /// </summary>
        private void ListDirectory(string directory)
        {
            // LIST has been called so create a temporary data connection
            // to send listing of files to client
            Socket dataSocket = GetClientConnection();
            try
            {
                NVXIMFS.IMFS imfs = new NVXIMFS.IMFS();

                int receivedFolderCount = 0;
                int page = 1;
                
                NVXIMFS.FSFolderList folderList = imfs.ListFolder(clientAuthenticationToken.SessionToken, directory, page, 500, "Name", true);
                // Stops once the number of lines sent reaches the totals the service reported, or
                // when a fetched page is empty. For example, 1203 entries are sent from pages 1 to
                // 3, and page 4 is still requested before the loop ends.
                while (folderList.TotalFolderCount + folderList.TotalFileCount > receivedFolderCount)
                {
                    string date;
                    string fileName;
                    string fileLength;
                    
                    foreach (NVXIMFS.FSFolderAttributes fsFolderAttr in folderList.Folder)
                    {
                        date = fsFolderAttr.CreatedDate.ToString("MMM dd HH:mm");
                        fileName = fsFolderAttr.Name;
                        dataSocket.Send(Encoding.Default.GetBytes("drwxrwxrwx 2 nobody nobody 0 " + date + " " + fileName + "\r\n"));
                        receivedFolderCount++;
                    }
                    foreach (NVXIMFS.FSFileAttributes fsFileAttr in folderList.File)
                    {
                        date = fsFileAttr.CreatedDate.ToString("MMM dd HH:mm");
                        fileLength = fsFileAttr.SizeBytes.ToString();
                        fileName = fsFileAttr.Name;
                        dataSocket.Send(Encoding.Default.GetBytes("-rwxrwxrwx 1 nobody nobody " + fileLength + " " + date + " " + fileName + "\r\n"));
                        receivedFolderCount++;
                    }
                    
                    page++;
                    folderList = imfs.ListFolder(clientAuthenticationToken.SessionToken, directory, page, 500, "Name", true);
                    if (folderList.PageFileCount + folderList.PageFolderCount == 0)
                    {
                        break;
                    }
                }
            }
            finally
            {
                dataSocket.Shutdown(SocketShutdown.Both);
                dataSocket.Close();
            }
        }

        /// <summary>
        /// Passive mode blocks in AcceptSocket until the client connects to the PASV listener, then
        /// sends 150. Active mode sends 150 first and then connects over IPv4 to the address and
        /// port from PORT. The caller owns and closes the returned socket.
        /// </summary>
        private Socket GetClientConnection()
        {
            // Either receive or establish client connection

            if (passive)
            {
                // Client is connecting to us
                Socket pasvSocket = passiveSocket.AcceptSocket();
                WriteControl("150 Data connection accepted.");
                return pasvSocket;
            }
            else
            {
                // We are connect to client
                WriteControl("150 Opening data connection.");
                Socket dataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                dataSocket.Connect(new IPEndPoint(IPAddress.Parse(clientIP), clientPort));
                return dataSocket;
            }
        }

        /**
        * makes the IP of the server that in the form "xxx,xxx,xxx,xxx" and
        * the port into the form "XXX, XXX" so clients can connect back to it
        **/


        private string GetPasvConnectionString(string ip, int port)
        {
            string buf = ip.Replace('.', ',');
            buf = buf + ",";

            string number = Convert.ToString(port, 2);
            
            for (int length = number.Length, i = 0; i < 16-length; i++)
            {
                number = "0" + number;
            }

            string lowBits = number.Substring(number.Length - 8);
            string highBits = number.Substring(0, number.Length - 8);
            buf = buf + Convert.ToInt32(highBits, 2).ToString() + ",";
            buf = buf + Convert.ToInt32(lowBits, 2).ToString();
            
            return buf;
        }

        /// <summary>
        /// Produces the name used in the 200 reply to TYPE; any unknown value reads as BINARY.
        /// </summary>
        private string GetDataType()
        {
            if (type == FtpType.Ascii)
            {
                return "ASCII";
            }
            else if (type == FtpType.Binary)
            {
                return "BINARY";
            }
            else if (type == FtpType.Image)
            {
                return "IMAGE";
            }
            else
            {
                return "BINARY";
            }
        }

        private string PortParseIP(string s)
        {
            string buf = "";
            int i = 0;
            for (int x = 0; x < s.Length; x++)
            {
                if (s[x] == '.')
                    i += 1;
                if (i == 4)
                    return buf;
                buf += s[x].ToString();
            }
            return buf;
        }

        /// <summary>
        /// Keeps the characters from the fourth '.' onward (".4.1"), drops the leading dot, and
        /// joins the two numbers as 8-bit binary halves. For example, 4 and 1 give
        /// 0000010000000001, which is 1025.
        /// </summary>
        private int PortParsePort(string s)
        {
            string buf = "";
            int i = 0;
            for (int x = 0; x < s.Length; x++)
            {
                if (s[x] == '.')
                    i += 1;
                if (i >= 4)
                    buf += s[x].ToString();
            }
            buf = buf.Substring(1, buf.Length - 1);
            string number = Convert.ToString(Int32.Parse(buf.Substring(0, buf.IndexOf("."))), 2);
            for (int length = number.Length, x = 0; x < 8-length; x++)
            {
                number = "0" + number;
            }
            string number2 = Convert.ToString(Int32.Parse(buf.Substring(buf.IndexOf(".")+1, buf.Length - buf.IndexOf(".")-1)), 2);
            for (int length = number2.Length, x = 0; x < 8-length; x++)
            {
                number2 = "0" + number2;
            }
            string port = number + number2;
            return Convert.ToInt32(port, 2);
        }

        /// <summary>
        /// Reads 64-byte chunks until a line feed appears, removing trailing zero bytes before each
        /// append. It returns the text before the first '\n' with surrounding whitespace such as
        /// '\r' trimmed. It returns "" on end of stream, an unreadable stream or any exception, and
        /// IO and disposal errors also end the session first. Lines are logged once the user is
        /// authenticated.
        /// </summary>
        private string ReadControl()
        {
            string message = "";
            //read incoming messages from client
            Byte[] aryBuf = new byte[64];
            try
            {
                if (client.GetStream().CanRead)
                {
                    //continue to return any partitials of messages
                    if (client.GetStream().Read(aryBuf, 0, aryBuf.Length) >= 0)
                    {
                        message = Encoding.ASCII.GetString(aryBuf);

                        // The first chunk is decoded as all 64 bytes, so an empty first read
                        // leaves a leading zero char; that skips the loop, and the check below
                        // returns "".
                        while (message.IndexOf('\n') < 0 && message[0] != 0)
                        {
                            aryBuf = new byte[64];
                            int count = client.GetStream().Read(aryBuf, 0, aryBuf.Length);
                            // A zero-byte read in the middle of a line means the peer closed the
                            // connection; the partial line is discarded.
                            if (count == 0)
                                return "";
                            message = message.TrimEnd('\0') + Encoding.ASCII.GetString(aryBuf, 0, count);
                        }

                        if (message.Length == 64 && message[0] == 0 )
                        {
                            return "";
                        }

                        message = message.Substring(0, message.IndexOf("\n")).Trim();

                        if (logOutput != null && clientAuthenticationToken != null)
                        {
                            logOutput.WriteLogOutput(clientAuthenticationToken.Username, message);
                            logOutput.Flush();
                        }
                        return message;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
            catch (ObjectDisposedException e)
            {
                // Client has killed socket
                QuitAndKillThread(false);
                return "";
            }
            catch (System.IO.IOException e)
            {
                // Client has killed socket
                QuitAndKillThread(false);
                return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        //
        //this method writes a command back to the client, this method also adds a CRLF carriage return 
        //to cap off the socket message
        //
        private void WriteControl(string s)
        {
            // Logs the reply under the username once authenticated and writes it as ASCII. Socket,
            // IO and disposal errors end the session through QuitAndKillThread(false); other
            // exceptions are ignored, so callers never see a write failure.
            try
            {
                if (logOutput != null && clientAuthenticationToken != null)
                {
                    logOutput.WriteLogOutput(clientAuthenticationToken.Username, s);
                    logOutput.Flush();
                }

                s = s + "\r\n";

                if (client.GetStream().CanWrite)
                {
                    // s.Length equals the byte count because ASCII encoding produces one byte per
                    // char.
                    client.GetStream().Write(Encoding.ASCII.GetBytes(s), 0, s.Length);
                }
                else
                {
                    logOutput.WriteLine("WriteControl unable to write to socket");
                }
            }
            catch (ObjectDisposedException e)
            {
                // Client has killed socket
                QuitAndKillThread(false);
            }
            catch (System.IO.IOException e)
            {
                // Client has killed socket
                QuitAndKillThread(false);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Client has killed socket
                QuitAndKillThread(false);
            }
            catch (Exception e)
            {   
            }
        }
    }
}
