/*
 * Runs against the proxy server shared by the "server" test collection over a real FTP connection:
 * one test walks a good login to the root directory, the other sends three wrong passwords and
 * checks that the connection closes and a security entry is logged.
 */
using Xunit;

namespace FTPProxy.Tests
{
    [Collection("server")]
    public class StartAndLoginTests
    {
        private readonly ProxyServer server;

        public StartAndLoginTests(ProxyServer server)
        {
            this.server = server;
        }

        [Fact]
        public void GoodLoginStartsAtTheRoot()
        {
            using (FtpClient client = new FtpClient(server.Port))
            {
                Assert.StartsWith("220 ", client.Welcome);
                Assert.Equal("331 User demo okay, need password.", client.Send("USER demo"));
                Assert.Equal("230 Logged in.", client.Send("PASS demo123"));
                Assert.Equal("257 \"/\" is cwd.", client.Send("PWD"));
            }
        }

        [Fact]
        public void WrongPasswordsAreRefusedAndLoggedAndTheThirdClosesTheConnection()
        {
            using (FtpClient client = new FtpClient(server.Port))
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // USER is sent again before each PASS, and its reply is not checked.
                    client.Send("USER alice");
                    Assert.Equal("530 Login incorrect", client.Send("PASS demo123"));
                }
                // A null reply after the third refusal is what the test counts as the connection
                // being closed.
                Assert.Null(client.Reply());
            }
            Assert.True(ProxyServer.WaitFor(() => server.Log.Contains("SECURITY:login incorrect:username=alice")));
        }
    }
}
