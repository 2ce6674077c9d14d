// Stand-in for the storage web service: each account's files live in a folder on disk
// under StorageRoot, and the accounts are the StorageAccounts setting ("user:password;...").
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web.Services.Protocols;

namespace NVXIMFS
{
    internal static class StorageService
    {
        private static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> uploads = new Dictionary<string, string>();

        internal static string NodeHost
        {
            get { return ConfigurationManager.AppSettings["StorageNodeHost"]; }
        }

        internal static string Login(string username, string password)
        {
            foreach (string account in ConfigurationManager.AppSettings["StorageAccounts"].Split(';'))
            {
                if (account == username + ":" + password)
                {
                    Directory.CreateDirectory(Resolve(username, "/"));
                    return NewToken(sessions, username);
                }
            }
            throw Fault("Login refused for " + username);
        }

        // The account of a session token, or null when there is none.
        internal static string SessionUser(string sessionToken)
        {
            return Owner(sessions, sessionToken);
        }

        internal static string UserOf(string sessionToken)
        {
            return Owner(sessions, sessionToken) ?? throw Fault("Unknown session token");
        }

        internal static string NewUploadToken(string username)
        {
            return NewToken(uploads, username);
        }

        internal static string UploaderOf(string uploadToken)
        {
            return Owner(uploads, uploadToken) ?? throw Fault("Unknown upload token");
        }

        // Paths are taken from the account's root, with or without a leading '/'.
        internal static string Resolve(string username, string path)
        {
            string root = Path.GetFullPath(ConfigurationManager.AppSettings["StorageRoot"]);
            return Path.Combine(root, username, path.TrimStart('/'));
        }

        internal static SoapException Fault(string message)
        {
            return new SoapException(message, SoapException.ClientFaultCode);
        }

        private static string Owner(Dictionary<string, string> tokens, string token)
        {
            lock (tokens)
            {
                string username;
                return token != null && tokens.TryGetValue(token, out username) ? username : null;
            }
        }

        private static string NewToken(Dictionary<string, string> tokens, string username)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (tokens)
            {
                tokens[token] = username;
            }
            return token;
        }
    }
}
