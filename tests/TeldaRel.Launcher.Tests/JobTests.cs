using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace TeldaRel.Launcher.Tests {
    /// <summary>
    /// One test a job, each against the backend stand-in started by stubs/backend/start.
    /// </summary>
    public class JobTests {
        [Fact]
        public void StartServesTheAppPassesHealthToTheBackendAndKeepsItsCaddy() {
            using (LauncherRun launcher = new LauncherRun()) {
                Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
                // LocalPort is read back from network-route.json after the run, because the
                // launcher can pick a port other than the preferred one.
                string local = "http://127.0.0.1:" + launcher.LocalPort + "/";
                Assert.Equal(File.ReadAllText(Path.Combine(LauncherRun.InstallRoot, "app", "index.html")), LauncherRun.Get(local));
                Assert.Equal("ok", LauncherRun.Get(local + "health"));
                // JavaScriptSerializer gives probeSucceeded back as a boxed bool, so it is
                // compared with true rather than asserted with Assert.True.
                Assert.Equal(true, launcher.RouteState["probeSucceeded"]);
                int pid = launcher.CaddyPid;
                // A second start while Caddy runs must reuse it, so the pid file still holds the
                // same pid.
                Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
                Assert.Equal(pid, launcher.CaddyPid);
            }
        }

        [Fact]
        public void StopEndsTheLaunchersCaddyAndRemovesItsPidFile() {
            using (LauncherRun launcher = new LauncherRun()) {
                Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
                int port = launcher.LocalPort;
                Assert.Equal(0, launcher.Run("stop", "--silent"));
                Assert.False(File.Exists(launcher.PidFile));
                // Once stop has ended Caddy nothing listens on the port, so connecting must throw.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            }
        }

        [Fact]
        public void LogsHandsTheLogsFolderToExplorer() {
            using (LauncherRun launcher = new LauncherRun()) {
                launcher.Environment["PATH"] = Path.Combine(LauncherRun.Stubs, "explorer") + ":" + Environment.GetEnvironmentVariable("PATH");
                Assert.Equal(0, launcher.Run("logs", "--silent"));
                launcher.AssertPrinted("explorer.exe: " + Path.Combine(launcher.UserRoot, "logs"));
            }
        }

        [Fact]
        public void DesktopWindowOpensTheLocalPageInAnEdgeAppWindow() {
            using (LauncherRun launcher = new LauncherRun()) {
                // Under Mono, LocalApplicationData is XDG_DATA_HOME, where the launcher looks for Edge.
                string dataHome = Path.Combine(launcher.UserRoot, "xdg");
                string edge = Path.Combine(dataHome, "Microsoft", "Edge", "Application");
                Directory.CreateDirectory(edge);
                File.Copy(Path.Combine(LauncherRun.Stubs, "edge", "msedge.exe"), Path.Combine(edge, "msedge.exe"));
                launcher.Environment["XDG_DATA_HOME"] = dataHome;
                Assert.Equal(0, launcher.Run("start", "--desktop-window", "--silent"));
                // The trailing space checks that the user-data-dir argument ends there, not in a
                // longer path.
                launcher.AssertPrinted("--app=http://127.0.0.1:" + launcher.LocalPort + "/ --user-data-dir=" + Path.Combine(launcher.UserRoot, "desktop-window") + " ");
            }
        }

        [Fact]
        public void SilentFailureIsLoggedWithExitCodeOneAndNoDialog() {
            using (LauncherRun launcher = new LauncherRun()) {
                // An http origin fails validation, which needs HTTPS.
                launcher.WriteConfig("{\"cloudBackendOrigin\":\"http://localhost\"}");
                // A dialog would block the launcher or, with no display, crash it with output.
                Assert.Equal(1, launcher.Run("start", "--silent"));
                // An empty output file shows nothing reached stdout or stderr.
                Assert.Equal(string.Empty, launcher.Output);
                Assert.Contains(" ERROR InvalidDataException: cloudBackendOrigin must be an origin-only HTTPS URL.", launcher.LauncherLog);
            }
        }
    }
}
