/*
 * Starts python3's pyftpdlib on a free loopback port with one user, serving a fresh temporary
 * root. The constructor returns once the port accepts TCP connections. Tests read Host and Root,
 * and write files with AddFile. Dispose stops the server and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CrimperUpdate.Tests
{
    /// <summary>
    /// A real FTP server (Debian's python3-pyftpdlib) on loopback, serving a temporary folder that the tests fill.
    /// </summary>
    public class FtpServerFixture : IDisposable
    {
        public const string Username = "crimper";
        public const string Password = "secret";

        public string Root { get; private set; }
        public string Host { get; private set; }
        private readonly Process mServer;

        public FtpServerFixture()
        {
            // The GUID keeps the roots of separate fixtures apart.
            Root = Path.Combine(Path.GetTempPath(), "crimperupdate-ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            int port = FreePort();
            Host = "ftp://127.0.0.1:" + port;
            mServer = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                String.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -d \"{1}\" -u {2} -P {3}", port, Root, Username, Password))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            // Reads stderr asynchronously so the redirected pipe is drained while the server runs.
            mServer.BeginErrorReadLine();

            // Tries to connect up to 101 times, 100 ms apart (about ten seconds), and returns on
            // the first connection that succeeds.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    // Stops waiting early if the server process has already exited.
                    if (attempt == 100 || mServer.HasExited)
                    {
                        // Cleans up here because a constructor that throws leaves no object for
                        // anyone to dispose.
                        Dispose();
                        throw new InvalidOperationException("pyftpdlib did not start on port " + port);
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string AddFile(string relativePath, int length)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[length];
            // Seeding with the length makes the content the same on every call for a given length.
            new Random(length).NextBytes(bytes);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Dispose()
        {
            // Kill is only called while the process still runs.
            if (!mServer.HasExited)
            {
                mServer.Kill();
                // Waits for the exit before deleting the root, so the server no longer uses the
                // folder.
                mServer.WaitForExit();
            }
            Directory.Delete(Root, true);
        }
    }
}
