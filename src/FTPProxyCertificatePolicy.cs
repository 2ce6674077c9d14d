/*
 * Accepts a server certificate only when the validation error code passed in is zero, and rejects
 * every other result.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace GalriFen
{
	class FTPProxyCertificatePolicy:ICertificatePolicy
	{
        public bool CheckValidationResult (ServicePoint sp, X509Certificate certificate, WebRequest request, int error)
        {
            return error == 0;
        }

	}
}
