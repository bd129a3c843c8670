/*
 * Shared by one test class as an xUnit class fixture. The constructor starts the server in
 * stubs/LicenceServer with dotnet run, waits until its port accepts connections and sets the
 * process-wide default proxy. Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PaintMagic.Tests
{
    /// <summary>
    /// Starts the licence server stand-in (stubs/LicenceServer) on a free loopback port and
    /// points WebRequest.DefaultWebProxy at it, as HTTP_PROXY does for the program.
    /// </summary>
    public sealed class LicenceServerFixture : IDisposable
    {
        readonly Process server;

        public LicenceServerFixture()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "LicenceServer", "LicenceServer.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, and the listener is stopped at once so the
            // server can bind it.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            server = Process.Start(new ProcessStartInfo("dotnet",
                $"run --project \"{Path.Combine(root, "stubs", "LicenceServer")}\" -- --urls http://127.0.0.1:{port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
            // The output is read and dropped so a full pipe cannot stall the server.
            server.OutputDataReceived += (sender, e) => { };
            server.BeginOutputReadLine();
            Stopwatch waited = Stopwatch.StartNew();
            // Tries to connect every 200 ms. Once three minutes pass or the server exits, the
            // filter stops matching and the SocketException fails the fixture.
            while (true)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (waited.Elapsed < TimeSpan.FromMinutes(3) && !server.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{port}");
        }

        public void Dispose()
        {
            // Kills the whole tree, since dotnet run starts the server as a child process.
            server.Kill(true);
            server.Dispose();
        }
    }
}
