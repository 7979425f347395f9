/*
 * Tests two private methods of DownloadViewModel through reflection. One reads a version from an
 * exe name under a comma-decimal culture. The other checks that a synchronization run continues
 * past a top folder that is absent from the drive.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using CrimperUpdate.ViewModels;
using Xunit;

namespace CrimperUpdate.Tests
{
    public class DownloadViewModelTests
    {
        private static object CallPrivate(DownloadViewModel viewModel, string method, params object[] arguments)
        {
            try
            {
                // NonPublic | Instance is needed to find a private instance method.
                return typeof(DownloadViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewModel, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception, so a test sees it rather than the
                // reflection wrapper.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void GetFileVersionReadsTheExeNamesVersionWithADecimalPointOnACommaCultureToo()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so a culture-dependent parse of "1.1"
            // would not give 1.1f.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.1f, CallPrivate(new DownloadViewModel(), "GetFileVersion", "KestrovaCrimperUpdate_v1.1.exe"));
            }
            finally
            {
                // Restored in finally so that later tests on this thread keep their culture even
                // if the assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SynchronizeFilesSkipsATopFolderThatIsNotOnTheDriveAndCleansTheNext()
        {
            // A GUID-named temporary folder serves as the USB drive, so separate runs cannot share
            // it.
            string drive = Path.Combine(Path.GetTempPath(), "crimperupdate-usb-" + Guid.NewGuid().ToString("N"));
            string staleFile = Path.Combine(drive, "CrimperMenu", "old-menu.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(staleFile));
            System.IO.File.WriteAllText(staleFile, "old");
            // The brand has no files in ECrimp, so nothing was ever downloaded there.
            var filesOnFtp = new Folder();
            filesOnFtp.Files.Add(new Folder { Name = "ECrimp" });
            filesOnFtp.Files.Add(new Folder { Name = "CrimperMenu" });
            try
            {
                // ECrimp comes first and has no folder on the drive; the stale file in CrimperMenu
                // is only deleted if the loop goes on to the next folder.
                CallPrivate(new DownloadViewModel(), "SynchronizeFiles", filesOnFtp, drive);

                Assert.False(System.IO.File.Exists(staleFile));
            }
            finally
            {
                // Runs even when the assertion fails, so no temporary folder is left behind.
                Directory.Delete(drive, true);
            }
        }
    }
}
