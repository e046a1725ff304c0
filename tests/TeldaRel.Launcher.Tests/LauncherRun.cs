using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The jobs share Caddy, the backend stand-in and the launcher's ports, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldaRel.Launcher.Tests {
    /// <summary>
    /// Runs the built TeldaRel.Launcher.exe under mono as a user would, with a fresh
    /// TELDAREL_USER_ROOT; disposing it stops the Caddy that its runs started.
    /// </summary>
    internal sealed class LauncherRun : IDisposable {
        // This test project's output folder holds the launcher with app, config and runtime.
        internal static readonly string InstallRoot = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string Stubs = FindStubs();
        internal const string BackendOrigin = "https://localhost:38443";

        internal LauncherRun() {
            UserRoot = Path.Combine(Path.GetTempPath(), "teldarel-test-" + Guid.NewGuid().ToString("N"));
            OutputFile = UserRoot + ".out";
            Environment = new Dictionary<string, string> { { "TELDAREL_USER_ROOT", UserRoot }, { "HTTPS_PROXY", null }, { "HTTP_PROXY", null }, { "ALL_PROXY", null } };
        }

        internal string UserRoot { get; private set; }
        internal Dictionary<string, string> Environment { get; private set; }
        internal string OutputFile { get; private set; }
        internal string LauncherLog { get { return File.ReadAllText(Path.Combine(UserRoot, "logs", "launcher.log")); } }
        internal string PidFile { get { return Path.Combine(UserRoot, "launcher", "caddy.pid"); } }
        internal int CaddyPid { get { return int.Parse(File.ReadAllText(PidFile)); } }
        internal Dictionary<string, object> RouteState { get { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(UserRoot, "launcher", "network-route.json"))); } }
        internal int LocalPort { get { return (int)RouteState["localPort"]; } }

        internal void WriteConfig(string networkMode, int preferredPort) {
            WriteConfig("{\"cloudBackendOrigin\":\"" + BackendOrigin + "\",\"networkMode\":\"" + networkMode + "\",\"preferredPort\":" + preferredPort + ",\"openBrowser\":true}");
        }

        internal void WriteConfig(string json) {
            Directory.CreateDirectory(Path.Combine(UserRoot, "config"));
            File.WriteAllText(Path.Combine(UserRoot, "config", "teldarel.local.json"), json);
        }

        /// <summary>
        /// Returns the exit code. Caddy inherits the launcher's stdout and stderr, so they go to a
        /// file that outlives the launcher: a pipe would break when the test stops reading it.
        /// </summary>
        internal int Run(params string[] arguments) {
            string command = "exec mono '" + Path.Combine(InstallRoot, "TeldaRel.Launcher.exe") + "' " + string.Join(" ", arguments) + " >> '" + OutputFile + "' 2>&1";
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false };
            foreach (KeyValuePair<string, string> variable in Environment) {
                if (variable.Value == null) info.EnvironmentVariables.Remove(variable.Key); else info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (Process process = Process.Start(info)) {
                Assert.True(process.WaitForExit(60000), "the launcher did not exit");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// What the launcher and the programs it started printed so far.
        /// </summary>
        internal string Output { get { return File.Exists(OutputFile) ? File.ReadAllText(OutputFile) : string.Empty; } }

        /// <summary>
        /// Waits for a stand-in that the launcher started to print the expected text.
        /// </summary>
        internal void AssertPrinted(string expected) {
            for (int attempt = 0; attempt < 100 && !Output.Contains(expected); attempt++) Thread.Sleep(100);
            Assert.Contains(expected, Output);
        }

        internal static string Get(string url) {
            using (WebClient client = new WebClient { Proxy = null }) return client.DownloadString(url);
        }

        public void Dispose() {
            Run("stop", "--silent");
            Directory.Delete(UserRoot, true);
            File.Delete(OutputFile);
        }

        private static string FindStubs() {
            DirectoryInfo directory = new DirectoryInfo(InstallRoot);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent;
            return Path.Combine(directory.FullName, "stubs");
        }
    }
}
