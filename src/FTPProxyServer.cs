/*
 * Installs FTPProxyCertificatePolicy process-wide, listens on the configured address and port, and
 * hands each accepted client to an FTPServerControl on a new thread.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GalriFenServerLogInterface;

namespace GalriFen
{
    // The start: serves each FTP client that connects on its own thread.
    static class FTPProxyServer
    {
        static void Main()
        {
            ServicePointManager.CertificatePolicy = new FTPProxyCertificatePolicy();

            string bindAddress = ConfigurationManager.AppSettings["BindAddress"];
            // An absent or empty BindAddress listens on all interfaces.
            IPAddress address = String.IsNullOrEmpty(bindAddress) ? IPAddress.Any : IPAddress.Parse(bindAddress);
            TcpListener listener = new TcpListener(address, int.Parse(ConfigurationManager.AppSettings["Port"]));
            listener.Start();
            // The tests wait for "listening" in this line to know the server is up.
            Console.WriteLine("FTP proxy listening on " + listener.LocalEndpoint);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Each session gets its own LogOutput, but all of them write to the shared
                // Console.Out.
                new Thread(new FTPServerControl(client, new LogOutput(Console.Out)).StartProcessing).Start();
            }
        }
    }
}
