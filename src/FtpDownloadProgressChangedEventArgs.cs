/*
 * Describes one progress report from an FTP download: the percentage, bytes so far, total bytes,
 * and bytes added since the previous report.
 */
namespace CrimperUpdate
{
    public class FtpDownloadProgressChangedEventArgs
    {
        /// <summary>
        /// Lets a listener keep one running total across several downloads without remembering
        /// earlier reports.
        /// </summary>
        public long BytesReceivedSinceLastProgressUpdate { get; private set; }
        public double ProgressPercentage { get; private set; }
        public long BytesReceived { get; private set; }
        public long TotalBytesToReceive { get; private set; }


        public FtpDownloadProgressChangedEventArgs( double progress, long bytesRecived, long bytesToRecieve, long bytesReceivedSinceLastProgressUpdate)
        {
            ProgressPercentage = progress;
            BytesReceived = bytesRecived;
            TotalBytesToReceive = bytesToRecieve;
            BytesReceivedSinceLastProgressUpdate = bytesReceivedSinceLastProgressUpdate;
        }
    }
}
