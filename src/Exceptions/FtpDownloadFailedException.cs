/*
 * Wraps a WebException or IOException raised during a download, naming both paths.
 */
using System;

namespace CrimperUpdate.Exceptions
{
    public class FtpDownloadFailedException : Exception
    {
        public FtpDownloadFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
