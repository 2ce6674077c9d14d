/*
 * Runs the built proxy as its own process for the tests and talks FTP to it. ProxyServer copies
 * the program and the storage stub into a fresh temporary folder, rewrites the config with a free
 * port, a storage root in that folder and two accounts, starts it and waits for its listening
 * line; Dispose kills it and deletes the folder. FtpClient holds one control connection and opens
 * the passive or active data connection each Transfer needs. Tests run one at a time, and the
 * classes of the "server" collection share one ProxyServer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPProxy.Tests
{
    /// <summary>
    /// Tying ICollectionFixture to the "server" name makes xUnit create one ProxyServer for all
    /// classes in that collection and dispose it after the last of them.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ProxyServer>
    {
    }

    // The program started as a user starts it, under Mono with its own App.config,
    // on a free port and with a storage folder of its own.
    public sealed class ProxyServer : IDisposable
    {
        private readonly string folder;
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();

        public int Port { get; }
        public string Storage { get; }

        public ProxyServer() : this(new Dictionary<string, string>())
        {
        }

        internal ProxyServer(Dictionary<string, string> settings)
        {
            // A GUID in the name gives every server, including the extra one in the
            // restricted-home test, a folder of its own.
            folder = Path.Combine(Path.GetTempPath(), "ftpproxy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string program = typeof(GalriFen.FTPServerControl).Assembly.Location;
            File.Copy(program, Path.Combine(folder, "FTPProxy.exe"));
            File.Copy(typeof(NVXIMFS.IMFS).Assembly.Location, Path.Combine(folder, "StorageService.dll"));

            // Port 0 lets the system pick a free port; the listener is stopped again so the proxy
            // can bind it.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            Port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            Storage = Path.Combine(folder, "storage");
            // These three are written into the caller's dictionary, so they override any value the
            // caller gave for them.
            settings["Port"] = Port.ToString();
            settings["StorageRoot"] = Storage;
            settings["StorageAccounts"] = "demo:demo123;alice:alice123";
            XDocument config = XDocument.Load(program + ".config");
            foreach (KeyValuePair<string, string> setting in settings)
            {
                // Single throws unless exactly one add element has the key, so only settings
                // already present in the config can be set.
                config.Descendants("add").Single(add => (string)add.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            }
            config.Save(Path.Combine(folder, "FTPProxy.exe.config"));

            process = Process.Start(new ProcessStartInfo("mono", "FTPProxy.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output lines arrive on another thread, so the log is locked here and in Log.
            process.OutputDataReceived += (sender, line) => { lock (log) log.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            // On timeout the whole log goes into the failure message.
            Assert.True(WaitFor(() => Log.Contains("listening")), "the server did not start: " + Log);
        }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about 10 seconds, then one more check whose result is
            // returned.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        // A path in an account's storage folder, with its folder made.
        public string PathOf(string account, string path)
        {
            // The parent of the combined path is made: "nav/docs/sub/" makes sub itself, since its
            // parent is the path without the slash, while "docs/a.txt" makes only docs.
            string full = Path.Combine(Storage, account, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        // Accounts' passwords are their names followed by 123.
        public FtpClient LogIn(string account)
        {
            FtpClient client = new FtpClient(Port);
            // The USER reply is not checked; only PASS must give 230.
            client.Send("USER " + account);
            Assert.Equal("230 Logged in.", client.Send("PASS " + account + "123"));
            return client;
        }

        public void Dispose()
        {
            // The proxy gets no QUIT; deleting starts only once the process has exited.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    // An FTP client on 127.0.0.1; the server answers each command with one line.
    public sealed class FtpClient : IDisposable
    {
        private readonly TcpClient control;
        private readonly StreamReader reader;

        public string Welcome { get; }

        public FtpClient(int port)
        {
            // Ten seconds without data makes a read throw instead of hanging the test.
            control = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
            reader = new StreamReader(control.GetStream(), Encoding.ASCII);
            // Reading the welcome line here lines up every later Reply with the command just sent.
            Welcome = Reply();
        }

        // Null once the server has closed the connection.
        public string Reply()
        {
            return reader.ReadLine();
        }

        public string Send(string command)
        {
            Write(command + "\r\n", false);
            return Reply();
        }

        // Sends text as it is, then closes the sending side when asked.
        public void Write(string text, bool close)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            control.GetStream().Write(bytes, 0, bytes.Length);
            if (close)
            {
                // Shutting down only the sending side marks the end of the stream while replies
                // can still be read.
                control.Client.Shutdown(SocketShutdown.Send);
            }
        }

        // Runs a command over a data connection, passive or by PORT, sending upload when given;
        // gives the final reply, and the data that came until the server closed the connection.
        public string Transfer(string command, bool passive, out byte[] received, byte[] upload = null)
        {
            Socket data = null;
            TcpListener active = null;
            if (passive)
            {
                // The port is the last two numbers of the reply, high byte first: 195,80 gives
                // 195*256+80 = 50000.
                string[] numbers = Send("PASV").Split('(', ')')[1].Split(',');
                // The data connection is made before the command is sent.
                data = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                data.Connect("127.0.0.1", int.Parse(numbers[4]) * 256 + int.Parse(numbers[5]));
            }
            else
            {
                active = new TcpListener(IPAddress.Loopback, 0);
                active.Start();
                int port = ((IPEndPoint)active.LocalEndpoint).Port;
                // The port goes out as high and low byte: 50000 is sent as 195,80.
                Assert.StartsWith("200 ", Send("PORT 127,0,0,1," + port / 256 + "," + port % 256));
            }
            // 150 must come before the data; the final reply is read only after the data
            // connection closes.
            Assert.StartsWith("150 ", Send(command));
            if (active != null)
            {
                // Poll takes microseconds, so this waits up to 10 seconds for the server to
                // connect back.
                Assert.True(active.Server.Poll(10000000, SelectMode.SelectRead), "the server did not connect");
                data = active.AcceptSocket();
                active.Stop();
            }
            data.ReceiveTimeout = 10000;
            // Passing true gives the stream the socket, so disposing it closes the data
            // connection.
            using (NetworkStream stream = new NetworkStream(data, true))
            {
                if (upload != null)
                {
                    stream.Write(upload, 0, upload.Length);
                    // Ending the sending side marks the end of the upload while the reading side
                    // stays open for the server's close.
                    data.Shutdown(SocketShutdown.Send);
                }
                MemoryStream buffer = new MemoryStream();
                // Reads until the server closes its side; empty after an upload or a refused
                // command.
                stream.CopyTo(buffer);
                received = buffer.ToArray();
            }
            // The final reply, such as 226 or 550, follows on the control connection.
            return Reply();
        }

        public void Dispose()
        {
            control.Close();
        }
    }
}
