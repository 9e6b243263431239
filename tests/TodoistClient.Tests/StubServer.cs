using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TodoistClient.Tests
{
    // Starts stubs/todoist_api.py on a free loopback port and points TodoIstEngine at it.
    public class StubServer : IDisposable
    {
        public const string Token = "test-token";
        private readonly Process process;

        public StubServer()
        {
            // Port 0 lets the system choose a free port, and the listener is stopped so the script
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/todoist_api.py"));
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --token {Token}") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("TODOIST_API_URL", $"http://127.0.0.1:{port}/API/");
            // Retries every 100 ms; after 100 failures the filter no longer matches, and the
            // SocketException ends the constructor.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        internal static TodoIstEngine Refreshed()
        {
            // A new engine is made per call, so every result reflects the server's current data.
            TodoIstEngine engine = new TodoIstEngine { password = Token };
            engine.RefreshDataFromService();
            return engine;
        }

        internal static TaskItem Find(TodoIstEngine engine, string content)
        {
            return engine.Projects.SelectMany(p => p.Items).SingleOrDefault(t => t.Content == content);
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubServer> { }
}
