/*
 * Runs a throwaway FTP server process for the tests and removes it along with its root. The
 * constructor returns once the server accepts TCP connections, and Remote maps a path to its
 * on-disk place under httpdocs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FileToHtmlDownloader.Tests
{
    // Debian's pyftpdlib on 127.0.0.1, a free port and a temporary root.
    sealed class FtpServer : IDisposable
    {
        public readonly string Root = Ui.NewFolder();
        public readonly string Host;
        private readonly Process process;

        public FtpServer()
        {
            // Binding to port 0 makes the OS pick a free port, which is read and released for the
            // server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = "127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d \"{Root}\" -u user -P secret")
            { UseShellExecute = false, RedirectStandardError = true });
            process.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                // Polls every 100 ms; once i reaches 100 the filter fails and the SocketException
                // escapes, about 10 seconds in.
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public string Remote(string path) => Path.Combine(Root, "httpdocs", path);

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
