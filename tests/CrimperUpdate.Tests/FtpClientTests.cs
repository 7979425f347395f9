/*
 * Runs FtpClient against the real loopback FTP server from FtpServerFixture, which IClassFixture
 * shares across all tests in this class. Files added by one test stay for the others, so each test
 * uses its own paths. The tests cover listing with mixed separators, downloading with progress,
 * and both wrapped exception types.
 */
using System;
using System.IO;
using System.Linq;
using CrimperUpdate.Exceptions;
using Xunit;

namespace CrimperUpdate.Tests
{
    public class FtpClientTests : IClassFixture<FtpServerFixture>
    {
        private readonly FtpServerFixture mServer;

        public FtpClientTests(FtpServerFixture server)
        {
            mServer = server;
        }

        private FtpClient CreateClient()
        {
            return new FtpClient(mServer.Host, FtpServerFixture.Username, FtpServerFixture.Password);
        }

        [Fact]
        public void DirectoryListingTakesTheViewModelsPathsAndGivesNamesOrDetailLines()
        {
            mServer.AddFile(Path.Combine("AppUpdates", "Android", "ECrimp", "1.0", "kestrova-ecrimp.apk"), 1234);
            // An empty subfolder makes the listing hold a folder entry next to the file. A "d" at
            // the start of its detail line marks it as a folder.
            Directory.CreateDirectory(Path.Combine(mServer.Root, "AppUpdates", "Android", "ECrimp", "1.0", "Extra"));
            // As DownloadViewModel.GetDirectoryListing builds it while it recurses from "AppUpdates\\Android".
            const string directory = "AppUpdates\\Android/ECrimp//1.0/";

            var client = CreateClient();
            // The path mixes backslashes, slashes and a double slash; the listing still has to
            // resolve to the 1.0 folder.
            var names = client.DirectoryListing(directory, false);
            var details = client.DirectoryListing(directory, true);

            // The server's name order is not relied on, so names are sorted ordinally before
            // comparing.
            Assert.Equal(new[] { "Extra", "kestrova-ecrimp.apk" }, names.OrderBy(s => s, StringComparer.Ordinal));
            Assert.StartsWith("d", details.Single(s => s.EndsWith(" Extra")));
            var fileFields = details.Single(s => s.EndsWith(" kestrova-ecrimp.apk")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Field 4 is the size, the same field Download parses.
            Assert.Equal("1234", fileFields[4]);
        }

        [Fact]
        public void DownloadCreatesMissingFoldersAndReportsProgressAddingUpToTheFileSize()
        {
            // 300000 bytes is more than four 64 KiB buffers (4 × 65536 = 262144), so several
            // progress events fire.
            string remote = mServer.AddFile(Path.Combine("ECrimp", "kestrova-menu.apk"), 300000);
            string local = Path.Combine(mServer.Root, "usb", "ECrimp", "kestrova-menu.apk");
            var client = CreateClient();
            long sinceLastUpdateTotal = 0;
            FtpDownloadProgressChangedEventArgs last = null;
            client.FtpDownloadProgressChanged += (sender, e) =>
            {
                sinceLastUpdateTotal += e.BytesReceivedSinceLastProgressUpdate;
                last = e;
            };

            client.Download("ECrimp\\kestrova-menu.apk", local);

            Assert.Equal(System.IO.File.ReadAllBytes(remote), System.IO.File.ReadAllBytes(local));
            // The per-event counts add up to the file size, and the last event reports the full
            // size at 100 percent.
            Assert.Equal(300000, sinceLastUpdateTotal);
            Assert.Equal(300000, last.BytesReceived);
            Assert.Equal(300000, last.TotalBytesToReceive);
            Assert.Equal(100.0, last.ProgressPercentage);
        }

        [Fact]
        public void ListingWhereNoServerListensThrowsFtpCannotConnectException()
        {
            // FreePort hands back a port that has just been released, so nothing listens there and
            // the connection fails with a WebException.
            var client = new FtpClient("ftp://127.0.0.1:" + FtpServerFixture.FreePort(), FtpServerFixture.Username, FtpServerFixture.Password);

            Assert.Throws<FtpCannotConnectException>(() => client.DirectoryListing("ECrimp", false));
        }

        [Fact]
        public void DownloadingAMissingFileThrowsFtpDownloadFailedException()
        {
            string local = Path.Combine(mServer.Root, "usb", "missing.apk");

            // The server's error for the missing file must reach the caller as
            // FtpDownloadFailedException, not as a raw WebException.
            Assert.Throws<FtpDownloadFailedException>(() => CreateClient().Download("ECrimp\\missing.apk", local));
        }
    }
}
