// Stand-in for the storage web service's download host: serves the GETs of
// http://<StorageNodeHost>/<session token>/<app name>/<user>/<path> from the account's folder.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace NVXIMFS
{
    internal static class DownloadServer
    {
        private static readonly object startLock = new object();
        private static HttpListener listener;

        internal static void EnsureStarted()
        {
            lock (startLock)
            {
                if (listener != null)
                    return;
                listener = new HttpListener();
                listener.Prefixes.Add("http://" + StorageService.NodeHost + ":80/");
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }
        }

        private static void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string[] parts = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Split(new char[] { '/' }, 4);
                string username = parts.Length == 4 ? StorageService.SessionUser(parts[0]) : null;
                string file = username != null && username == parts[2] ? StorageService.Resolve(username, parts[3]) : null;
                if (file != null && File.Exists(file))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
