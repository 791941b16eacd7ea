using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

// The hosts share two cores and some tests share one in-process engine, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BountyHuntercontract.Tests
{
    /// <summary>
    /// Runs the built host (host.dll beside the tests) as a server or client in its own fresh root, feeding it a script of
    /// typed commands, and hands back what it printed.
    /// </summary>
    internal sealed class HostRun
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Task _reading;

        public string Root { get; }

        private HostRun(string arguments, string root, string script)
        {
            Root = root;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "host.dll") + "\" " + arguments + " --root \"" + root + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            _process = Process.Start(start);
            _reading = Task.WhenAll(Copy(_process.StandardOutput), Copy(_process.StandardError));
            _process.StandardInput.Write(script.Replace("\r\n", "\n").TrimEnd('\n') + "\n");
            _process.StandardInput.Close();
        }

        private async Task Copy(StreamReader reader)
        {
            for (string line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
            {
                lock (_output) _output.AppendLine(line);
            }
        }

        /// <summary>The plug-in's settings file inside a host's root.</summary>
        public const string ConfigFile = "BepInEx/config/Norvalio.BountyHunterContract.cfg";
        /// <summary>Pays for and places the Bounty Board (the player must be an admin).</summary>
        public const string BuildBoard = "give FineWood 10\ngive Bronze 2\nbuild BH_BOARDBOUNTY\n";

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "bhc-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <param name="files">Files to place in the root before it starts (e.g. adminlist.txt or BepInEx/config/...).</param>
        public static HostRun Server(int port, string script, string root = null, IDictionary<string, string> files = null) =>
            Start("server --port " + port + " --world 4242", root, script, files);

        public static HostRun Client(int port, string name, long id, string script, string language = "English", string root = null, IDictionary<string, string> files = null) =>
            Start("client --port " + port + " --name " + name + " --id " + id + " --platform-id " + id + " --language " + language, root, script, files);

        private static HostRun Start(string arguments, string root, string script, IDictionary<string, string> files)
        {
            root ??= NewRoot();
            foreach (KeyValuePair<string, string> file in files ?? new Dictionary<string, string>())
            {
                string path = Path.Combine(root, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
            return new HostRun(arguments, root, script);
        }

        /// <summary>Waits for the host to quit (killing it after the timeout) and returns everything it printed.</summary>
        public (int ExitCode, string Output) Finish(int timeoutSeconds = 60)
        {
            if (!_process.WaitForExit(timeoutSeconds * 1000))
            {
                _process.Kill(true);
                _process.WaitForExit();
            }
            _reading.Wait(5000);
            lock (_output) return (_process.ExitCode, _output.ToString());
        }

        /// <summary>Finishes several hosts; their outputs come back in the same order.</summary>
        public static (int ExitCode, string Output)[] FinishAll(int timeoutSeconds, params HostRun[] runs) =>
            runs.Select(run => run.Finish(timeoutSeconds)).ToArray();
    }
}
