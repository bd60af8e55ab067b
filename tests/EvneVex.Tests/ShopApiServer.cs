/*
 * Gives each test class one running shop API and a config pointing at it. The constructor reserves
 * a loopback port, writes a temporary config, starts the stubs/ShopApi project with dotnet run and
 * waits for it to answer. Run then starts the built evnevex.dll once per call with that config and
 * a key in its environment. Dispose stops the server and deletes the config.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvneVex.Tests
{
    /// <summary>
    /// Starts the stand-in shop API from stubs/ShopApi on a free loopback port, writes a config
    /// whose sites point at it, and runs the built evnevex program against it.
    /// </summary>
    public sealed class ShopApiServer : IDisposable
    {
        /// <summary>
        /// The server is started with this key and Run sends it by default, so passing any other
        /// key yields a 401.
        /// </summary>
        public const string Key = "test-key";

        private readonly Process server;

        public ShopApiServer()
        {
            // Port 0 lets the system choose a free port, and the probe stops at once so the server
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = $"http://127.0.0.1:{port}/";
            // The $$ raw string keeps single braces as JSON and makes {{url}} the interpolation.
            // Both prod entries point at the server, while shop's dev points where nothing
            // answers, for the request-failure test.
            File.WriteAllText(ConfigPath, $$"""
                { "defaultSite": "shop", "sites": { "shop": { "api": "nop", "prod": "{{url}}", "dev": "http://127.0.0.1:9/" }, "outlet": { "api": "gestione", "prod": "{{url}}" } } }
                """);

            string root = AppContext.BaseDirectory;
            // Climbs parent directories from the test output until one holds stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root)!;
            }

            // Arguments after -- go to the server, which listens on the chosen URL.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { ArgumentList = { "run", "--project", Path.Combine(root, "stubs", "ShopApi"), "--", "--urls", url } };
            start.Environment["SHOPAPI_KEY"] = Key;
            server = Process.Start(start)!;
            using HttpClient http = new HttpClient();
            // Polls every half second for up to three minutes, since dotnet run may build first,
            // and fails early if the server process exits.
            for (DateTime until = DateTime.Now.AddMinutes(3); !Answers(http, url); Thread.Sleep(500))
            {
                Assert.True(DateTime.Now < until && !server.HasExited, "the stand-in server did not start");
            }
        }

        /// <summary>
        /// Initialised before the constructor body runs, so the config can be written there; the
        /// GUID keeps each fixture's path distinct.
        /// </summary>
        public string ConfigPath { get; } = Path.Combine(Path.GetTempPath(), $"evnevex-test-{Guid.NewGuid():N}.json");

        /// <summary>Runs evnevex with the words of <paramref name="line"/>, as a user would.</summary>
        public (int Exit, string Out, string Err) Run(string line, string? key = Key, string? config = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "evnevex.dll"));
            // Words are split on spaces only, so no single argument can contain a space.
            foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                start.ArgumentList.Add(word);
            }

            start.Environment["EVNEVEX_CONFIG"] = config ?? ConfigPath;
            start.Environment["EVNEVEX_API_KEY"] = key;
            using Process process = Process.Start(start)!;
            // Standard error is read in the background while standard output is read to the end,
            // so neither pipe can fill up and stall the child.
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        public void Dispose()
        {
            // Kills the whole tree, since dotnet run starts the server as a child process.
            server.Kill(entireProcessTree: true);
            File.Delete(ConfigPath);
        }

        private static bool Answers(HttpClient http, string url)
        {
            try
            {
                // Any HTTP response, even an error status, counts as answering. Only a failed
                // request, wrapped by Result in an AggregateException, means not yet.
                http.GetAsync(url).Result.Dispose();
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }
    }
}
