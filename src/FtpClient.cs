/*
 * Talks to one FTP host with fixed credentials through FtpWebRequest, and is used both to list
 * folders and to download files. Every request is built by CreateRequest. Listings go through
 * ReadLines, which collects the response's non-empty lines. Download first reads the file's own
 * detail line to learn its size, then streams the file to disk, raising FtpDownloadProgressChanged
 * after each chunk. WebExceptions from listing, and WebExceptions or IOExceptions from
 * downloading, are rethrown as FtpCannotConnectException or FtpDownloadFailedException with the
 * original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CrimperUpdate.Exceptions;

namespace CrimperUpdate
{
    public class FtpClient
    {
        private readonly string mHost;
        private readonly NetworkCredential mCredentials;

        public event EventHandler<FtpDownloadProgressChangedEventArgs> FtpDownloadProgressChanged;

        public FtpClient(string host, string username, string password)
        {
            mHost = host;
            mCredentials = new NetworkCredential(username, password);
        }

        /// <summary>
        /// The names in a folder (NLST), or with details the server's listing lines (LIST).
        /// </summary>
        public List<string> DirectoryListing(string directory, bool details)
        {
            try
            {
                return ReadLines(directory + "/", details ? WebRequestMethods.Ftp.ListDirectoryDetails : WebRequestMethods.Ftp.ListDirectory);
            }
            catch (WebException ex)
            {
                // Only WebException is wrapped here; any other exception reaches the caller
                // unchanged.
                throw new FtpCannotConnectException(String.Format("Could not list {0} on {1}: {2}", directory, mHost, ex.Message), ex);
            }
        }

        public void Download(string remotePath, string localPath)
        {
            try
            {
                // The size is the fifth field of the file's detail line: FtpWebRequest sends SIZE in ASCII mode, which servers may refuse.
                string details = ReadLines(remotePath, WebRequestMethods.Ftp.ListDirectoryDetails).Single();
                // In a Unix-style line such as "-rw-r--r-- 1 owner group 1234 ..." the empty
                // entries between repeated spaces are dropped, so index 4 is "1234". Single and
                // long.Parse throw InvalidOperationException or FormatException if there is not
                // exactly one line or the field is not a number, and neither of those is wrapped.
                long totalBytes = long.Parse(details.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[4]);

                // Creates the missing folders of the local path; folders that already exist are
                // left as they are.
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                var request = CreateRequest(remotePath, WebRequestMethods.Ftp.DownloadFile);
                using (var response = request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = System.IO.File.Create(localPath))
                {
                    var buffer = new byte[64 * 1024];
                    long bytesReceived = 0;
                    int count;
                    // Read returns 0 only at the end of the stream, so a short read does not end
                    // the loop.
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, count);
                        bytesReceived += count;
                        // Each event carries this chunk's count as well as the running total, so a
                        // handler can add up the counts and reach the file size.
                        RaiseProgressChanged(bytesReceived, totalBytes, count);
                    }
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                throw new FtpDownloadFailedException(String.Format("Could not download {0} to {1}: {2}", remotePath, localPath, ex.Message), ex);
            }
        }

        private List<string> ReadLines(string path, string method)
        {
            var lines = new List<string>();
            using (var response = CreateRequest(path, method).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are dropped so that Download's Single sees only the detail line,
                    // and listings hold no empty names.
                    if (line.Length > 0)
                    {
                        lines.Add(line);
                    }
                }
            }
            return lines;
        }

        private void RaiseProgressChanged(long bytesReceived, long totalBytes, long bytesSinceLastUpdate)
        {
            // With no subscriber, no event args are built.
            if (FtpDownloadProgressChanged != null)
            {
                // An empty file (totalBytes 0) reports 100; for example, 150000 of 300000 bytes
                // gives 50.
                double progress = totalBytes > 0 ? 100.0 * bytesReceived / totalBytes : 100.0;
                FtpDownloadProgressChanged(this, new FtpDownloadProgressChangedEventArgs(progress, bytesReceived, totalBytes, bytesSinceLastUpdate));
            }
        }

        // Paths come from the FTP root with backslashes between the names; an ftp Uri turns them into slashes.
        private FtpWebRequest CreateRequest(string path, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(mHost + "/" + path);
            request.Method = method;
            request.Credentials = mCredentials;
            return request;
        }
    }
}
