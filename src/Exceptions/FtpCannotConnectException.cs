/*
 * Wraps a WebException raised while listing an FTP folder, naming the folder and host.
 */
using System;

namespace CrimperUpdate.Exceptions
{
    public class FtpCannotConnectException : Exception
    {
        public FtpCannotConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
