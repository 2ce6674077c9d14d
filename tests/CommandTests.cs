/*
 * Drives the running proxy over real FTP connections and checks its exact reply lines and the
 * files it leaves on disk. All tests share one ProxyServer through the "server" collection, so
 * each works in its own subfolder of the demo account (nav, list, download and so on) and stays
 * clear of the others' files; only the restricted-home test starts a second server with other
 * settings. Files are prepared on disk through PathOf before logging in, and the data of each
 * transfer lands in the received field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FTPProxy.Tests
{
    [Collection("server")]
    public class CommandTests
    {
        private readonly ProxyServer server;
        /// <summary>
        /// Overwritten by every Transfer and read right after the call that filled it.
        /// </summary>
        private byte[] received;

        public CommandTests(ProxyServer server)
        {
            this.server = server;
        }

        [Fact]
        public void Navigation()
        {
            // The trailing slash makes PathOf create sub itself, not only its parent.
            Directory.CreateDirectory(server.PathOf("demo", "nav/docs/sub/"));
            using (FtpClient client = server.LogIn("demo"))
            {
                Assert.Equal("250 \"/nav\" is new cwd.", client.Send("CWD nav"));
                // An absolute path replaces the cwd instead of being appended to /nav.
                Assert.Equal("250 \"/nav/docs/sub\" is new cwd.", client.Send("CWD /nav/docs/sub"));
                // CDUP drops the last segment, as CWD .. does below.
                Assert.Equal("250 \"/nav/docs\" is new cwd.", client.Send("CDUP"));
                Assert.Equal("250 \"/nav\" is new cwd.", client.Send("CWD .."));
                Assert.Equal("250 \"/\" is new cwd.", client.Send("CWD /"));
                // A missing folder leaves the cwd as it was, which is still / for the PWD that
                // follows.
                Assert.Equal("550 No such directory", client.Send("CWD missing"));
                Assert.Equal("257 \"/\" is cwd.", client.Send("PWD"));
            }
        }

        [Fact]
        public void RestrictedHomeDirectory()
        {
            // The shared server has fixed settings, so these need a server process of their own;
            // ProxyServer adds its port, storage root and accounts to this dictionary.
            Dictionary<string, string> settings = new Dictionary<string, string> { { "RestrictHomeDirectory", "true" }, { "HomeDirectory", "/docs" } };
            using (ProxyServer restricted = new ProxyServer(settings))
            {
                // PathOf makes both the docs and the other folders, so the refusals below concern
                // paths that do exist on disk.
                File.WriteAllText(restricted.PathOf("demo", "docs/a.txt"), "a");
                string outside = restricted.PathOf("demo", "other/b.txt");
                File.WriteAllText(outside, "b");
                using (FtpClient client = restricted.LogIn("demo"))
                {
                    // The session starts in the home directory instead of the root.
                    Assert.Equal("257 \"/docs\" is cwd.", client.Send("PWD"));
                    // With the restriction on, CWD / lands on the home directory.
                    Assert.Equal("250 \"/docs\" is new cwd.", client.Send("CWD /"));
                    // Climbing above home is answered as if the folder were missing.
                    Assert.Equal("550 No such directory", client.Send("CWD .."));
                    Assert.Equal("550 No such directory", client.Send("CWD /other"));
                    // Transfer asserts a 150 first, so these commands were accepted and then ended
                    // with 550.
                    Assert.Equal("550 No such file or directory", client.Transfer("RETR /other/b.txt", true, out received));
                    Assert.Equal("550 No such directory", client.Transfer("STOR /other/c.txt", true, out received));
                    Assert.Equal("550 No such file or directory", client.Send("DELE /other/b.txt"));
                    // The refused DELE left the file outside home in place, while a file inside
                    // home can still be deleted by its full path.
                    Assert.True(File.Exists(outside));
                    Assert.Equal("250 Deleted.", client.Send("DELE /docs/a.txt"));
                }
            }
        }

        [Fact]
        public void ListingOverPasvThenPort()
        {
            // One last-write time for all three entries keeps the times in the expected listing
            // constant.
            DateTime time = new DateTime(2026, 3, 4, 13, 14, 0);
            Directory.CreateDirectory(server.PathOf("demo", "list/folder/"));
            File.WriteAllText(server.PathOf("demo", "list/b.txt"), "12345");
            // a.txt is written after b.txt yet listed before it, so files are ordered by name, and
            // the folder comes before both.
            File.WriteAllText(server.PathOf("demo", "list/a.txt"), "");
            foreach (string path in new[] { "list/folder", "list/b.txt", "list/a.txt" })
            {
                File.SetLastWriteTime(server.PathOf("demo", path), time);
            }
            // Each line gives the mode, links, owner, group, size in bytes (0 for the folder and
            // the empty file), time and name, ending in CRLF.
            string listing = "drwxrwxrwx 2 nobody nobody 0 Mar 04 13:14 folder\r\n"
                + "-rwxrwxrwx 1 nobody nobody 0 Mar 04 13:14 a.txt\r\n"
                + "-rwxrwxrwx 1 nobody nobody 5 Mar 04 13:14 b.txt\r\n";
            using (FtpClient client = server.LogIn("demo"))
            {
                client.Send("CWD list");
                // Parsed as in Transfer and kept to check later that this passive port is closed.
                string[] numbers = client.Send("PASV").Split('(', ')')[1].Split(',');
                Assert.Equal("226 Listing completed.", client.Transfer("LIST", true, out received));
                Assert.Equal(listing, Encoding.ASCII.GetString(received));
                // The port from this first PASV, superseded by the one Transfer asks for, refuses
                // connections once the listing is done.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", int.Parse(numbers[4]) * 256 + int.Parse(numbers[5])));
                Assert.StartsWith("504 ", client.Send("PORT 127,0,0,2,200,10"));
                // NLST gives the same full lines as LIST, here over the active connection from
                // Transfer's own PORT.
                Assert.Equal("226 Name list completed.", client.Transfer("NLST", false, out received));
                Assert.Equal(listing, Encoding.ASCII.GetString(received));
            }
        }

        [Fact]
        public void Download()
        {
            byte[] binary = RandomBytes(100000);
            File.WriteAllBytes(server.PathOf("demo", "download/data.bin"), binary);
            // CRLF endings and non-ASCII UTF-8 letters show that ASCII mode hands the bytes over
            // unchanged.
            byte[] text = Encoding.UTF8.GetBytes("line one\r\nzweite Zeile: grüße\r\n");
            File.WriteAllBytes(server.PathOf("demo", "download/notes.txt"), text);
            using (FtpClient client = server.LogIn("demo"))
            {
                client.Send("CWD download");
                // The default type is ASCII. Three small downloads in a row: each gives its connection to the service back.
                for (int download = 0; download < 3; download++)
                {
                    Assert.Equal("226 Transfer completed.", client.Transfer("RETR notes.txt", true, out received));
                    Assert.Equal(text, received);
                }
                // Switching to image and back to ASCII gives the same bytes each way.
                client.Send("TYPE I");
                Assert.Equal("226 Transfer completed.", client.Transfer("RETR data.bin", true, out received));
                Assert.Equal(binary, received);
                client.Send("TYPE A");
                Assert.Equal("226 Transfer completed.", client.Transfer("RETR notes.txt", true, out received));
                Assert.Equal(text, received);
                // A missing file still gets 150 and a data connection that closes with nothing
                // sent, then the 550.
                Assert.Equal("550 No such file or directory", client.Transfer("RETR missing.bin", true, out received));
                Assert.Empty(received);
            }
        }

        [Fact]
        public void Upload()
        {
            byte[] binary = RandomBytes(100000);
            Directory.CreateDirectory(server.PathOf("demo", "upload/"));
            using (FtpClient client = server.LogIn("demo"))
            {
                client.Send("CWD upload");
                client.Send("TYPE I");
                // Transfer ends its sending side after the data, which marks the end of the
                // uploaded file.
                Assert.Equal("226 Transfer completed.", client.Transfer("STOR big.bin", true, out received, binary));
            }
            // Read back from disk after the session has closed; it must match byte for byte.
            Assert.Equal(binary, File.ReadAllBytes(server.PathOf("demo", "upload/big.bin")));
        }

        [Fact]
        public void Delete()
        {
            string deleted = server.PathOf("demo", "delete/quit.txt");
            File.WriteAllText(deleted, "a");
            File.WriteAllText(server.PathOf("demo", "delete/b.txt"), "b");
            using (FtpClient client = server.LogIn("demo"))
            {
                client.Send("CWD delete");
                // Only the named file goes; b.txt beside it stays.
                Assert.Equal("250 Deleted.", client.Send("DELE quit.txt"));
                Assert.False(File.Exists(deleted));
                Assert.True(File.Exists(server.PathOf("demo", "delete/b.txt")));
                // Deleting the same file again gives 550.
                Assert.Equal("550 No such file or directory", client.Send("DELE quit.txt"));
                // b..txt differs from b.txt by one dot and names no file, so it gets 550 as well.
                Assert.Equal("550 No such file or directory", client.Send("DELE b..txt"));
                // The session still answers after the failures.
                Assert.Equal("200 NOOP okay.", client.Send("NOOP"));
            }
        }

        [Fact]
        public void MakeAndRemoveDirectory()
        {
            string made = server.PathOf("demo", "dirs/made");
            using (FtpClient client = server.LogIn("demo"))
            {
                client.Send("CWD dirs");
                // The reply echoes the name as given, relative to the cwd, not as a full path.
                Assert.Equal("257 \"made\" directory created.", client.Send("MKD made"));
                Assert.True(Directory.Exists(made));
                // A second MKD of an existing folder gives 521.
                Assert.Equal("521 A file by that pathname already exists", client.Send("MKD made"));
                // RMD answers with the same 250 Deleted as DELE.
                Assert.Equal("250 Deleted.", client.Send("RMD made"));
                Assert.False(Directory.Exists(made));
            }
        }

        [Fact]
        public void RenameAndMove()
        {
            File.WriteAllText(server.PathOf("demo", "move/a.txt"), "a");
            File.WriteAllText(server.PathOf("demo", "move/b.txt"), "b");
            Directory.CreateDirectory(server.PathOf("demo", "move/into/"));
            using (FtpClient client = server.LogIn("demo"))
            {
                client.Send("CWD move");
                // RNFR only keeps the source and answers 350; the file changes on RNTO.
                Assert.Equal("350 Requested file action pending further information.", client.Send("RNFR a.txt"));
                Assert.Equal("250 File Moved.", client.Send("RNTO c.txt"));
                Assert.Equal("350 Requested file action pending further information.", client.Send("RNFR /move/b.txt"));
                // An absolute RNTO in another folder moves the file there.
                Assert.Equal("250 File Moved.", client.Send("RNTO /move/into/b.txt"));
                // Each RNTO uses up the pending RNFR, so a second one without RNFR gives 503.
                Assert.Equal("503 Bad sequence of commands.", client.Send("RNTO d.txt"));
                // The reply to an RNFR of a missing file is not checked; the failure shows on the
                // RNTO.
                client.Send("RNFR c..txt");
                Assert.Equal("550 File Move Failed", client.Send("RNTO d.txt"));
            }
            // Only c.txt is left directly in move: a.txt was renamed, b.txt moved into into, and
            // the failed rename made no d.txt.
            Assert.Equal(new[] { "c.txt" }, Array.ConvertAll(Directory.GetFiles(server.PathOf("demo", "move/")), Path.GetFileName));
            Assert.Equal("b", File.ReadAllText(server.PathOf("demo", "move/into/b.txt")));
        }

        [Fact]
        public void SessionCommands()
        {
            using (FtpClient client = server.LogIn("demo"))
            {
                Assert.Equal("200 Type set to IMAGE", client.Send("TYPE I"));
                Assert.Equal("200 Type set to ASCII", client.Send("TYPE A"));
                Assert.StartsWith("215 ", client.Send("SYST"));
                Assert.Equal("200 NOOP okay.", client.Send("NOOP"));
                // A command split over two writes with a pause between them must be joined into
                // NOOP once the CRLF arrives.
                client.Write("NO", false);
                Thread.Sleep(300);
                Assert.Equal("200 NOOP okay.", client.Send("OP"));
                Assert.Equal("502 FEAT not implemented.", client.Send("FEAT"));
                Assert.Equal("221 Goodbye!", client.Send("QUIT"));
                // After 221 the server closes the connection, so the reader gives null.
                Assert.Null(client.Reply());
            }
            using (FtpClient client = server.LogIn("demo"))
            {
                // Ending the sending side in the middle of a command gets 221 Goodbye! instead of
                // an answer to NOO.
                client.Write("NOO", true);
                Assert.Equal("221 Goodbye!", client.Reply());
            }
        }

        [Fact]
        public void TwoClientsAtOnce()
        {
            // alice's file sits at her root and demo's in two, so each listing shows which account
            // and cwd served it.
            File.WriteAllText(server.PathOf("alice", "alice.txt"), "alice");
            File.WriteAllText(server.PathOf("demo", "two/demo.txt"), "demo");
            using (FtpClient demo = server.LogIn("demo"))
            using (FtpClient alice = server.LogIn("alice"))
            {
                demo.Send("CWD two");
                // demo has already moved to two, yet alice's listing is of her own root: cwd and
                // account are kept per session.
                Assert.Equal("226 Name list completed.", alice.Transfer("NLST", true, out received));
                // EndsWith skips the mode, size and time in front of the name.
                Assert.EndsWith(" alice.txt\r\n", Encoding.ASCII.GetString(received));
                Assert.Equal("226 Name list completed.", demo.Transfer("NLST", true, out received));
                Assert.EndsWith(" demo.txt\r\n", Encoding.ASCII.GetString(received));
            }
        }

        /// <summary>
        /// Seeding with the count gives the same bytes on every run, so a failure can be repeated.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            new Random(count).NextBytes(bytes);
            return bytes;
        }
    }
}
