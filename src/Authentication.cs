/*
 * Logs a user in to the storage service and collects, from the application settings, the app name,
 * home directory and restriction flag the session then works with.
 */
using System.Configuration;
using System.Web.Services.Protocols;

namespace GalriFen
{
    // A user logged in to the storage service, with this proxy's settings for that user.
    public class Authentication
    {
        public string Username { get; private set; }
        public string SessionToken { get; private set; }
        public string AppName { get; private set; }
        public string HomeDirectory { get; private set; }
        public bool RestrictHomeDirectory { get; private set; }

        // Null when the storage service refuses the login.
        public static Authentication Authenticate(string username, string password)
        {
            Authentication authentication = new Authentication();
            authentication.Username = username;
            authentication.AppName = ConfigurationManager.AppSettings["AppName"];
            try
            {
                // Only a SoapException counts as a refused login and yields null; any other
                // exception from the call reaches the caller.
                authentication.SessionToken = new NVXIMFS.IMFS().Login(authentication.AppName, username, password);
            }
            catch (SoapException)
            {
                return null;
            }
            authentication.HomeDirectory = ConfigurationManager.AppSettings["HomeDirectory"];
            // A missing or empty HomeDirectory setting falls back to the root.
            if (string.IsNullOrEmpty(authentication.HomeDirectory))
                authentication.HomeDirectory = "/";
            bool restrict;
            // TryParse fails on a missing or malformed value, so anything but a parseable true,
            // "yes" for example, leaves the restriction off.
            authentication.RestrictHomeDirectory = bool.TryParse(ConfigurationManager.AppSettings["RestrictHomeDirectory"], out restrict) && restrict;
            return authentication;
        }
    }
}
