/*
 * Checks the rules that start rests on in two ways. Some tests call Program directly, with stubbed
 * probe and proxy-lookup delegates. Others run the launcher under mono through LauncherRun and
 * read back the log, the pid file or network-route.json. SelectNetworkRoute probes with a null
 * proxy for the direct route. It yields a NetworkRoute, and RouteStateMatches compares that route,
 * together with the rendered Caddyfile, against saved state to decide reuse. The registry test
 * sets the current user's Internet Settings proxy values for one run and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace TeldaRel.Launcher.Tests {
    /// <summary>
    /// The rules that start rests on: route selection, reuse, config validation, port search and
    /// proxy discovery.
    /// </summary>
    public class RuleTests {
        /// <summary>
        /// The lookup stub returns this proxy. The probe is stubbed too, so the host never has to
        /// resolve.
        /// </summary>
        private const string Proxy = "http://proxy.test:3128";
        // A proxy that only has to be found and hashed: nothing listens on it.
        private const string DeadProxy = "127.0.0.1:9";

        /// <summary>
        /// In auto mode direct is tried first: with direct down and the proxy up it gives
        /// system_proxy with a successful probe. With both down it falls back to direct with a
        /// failed probe. A forced mode never switches route, so direct stays direct even when the
        /// proxy would answer.
        /// </summary>
        [Theory]
        [InlineData("auto", true, true, "direct", true)]
        [InlineData("auto", false, true, "system_proxy", true)]
        [InlineData("auto", false, false, "direct", false)]
        [InlineData("direct", false, true, "direct", false)]
        [InlineData("system_proxy", false, false, "system_proxy", false)]
        public void SelectNetworkRouteTakesTheFirstHealthyRoute(string requestedMode, bool directHealthy, bool proxyHealthy, string expectedMode, bool expectedProbe) {
            int proxyAsked = 0;
            // The probe stub answers directHealthy when called without a proxy and proxyHealthy
            // otherwise. The lookup stub counts how often it is asked.
            NetworkRoute route = Program.SelectNetworkRoute("https://backend.test:8443/", requestedMode, (origin, proxy) => proxy == null ? directHealthy : proxyHealthy, () => { proxyAsked++; return Proxy; });
            Assert.Equal(expectedMode, route.Mode);
            Assert.Equal(expectedProbe, route.ProbeSucceeded);
            // A direct route carries an empty ProxyUrl. A system_proxy route carries the looked-up
            // proxy even when its probe failed.
            Assert.Equal(expectedMode == "direct" ? string.Empty : Proxy, route.ProxyUrl);
            // The Host header keeps the explicit port 8443, while the TLS server name is the bare
            // host.
            Assert.Equal("backend.test:8443", route.HostHeader);
            Assert.Equal("backend.test", route.TlsServerName);
            // A forced direct mode must not consult the proxy lookup at all.
            if (requestedMode == "direct") Assert.Equal(0, proxyAsked);
        }

        [Fact]
        public void SystemProxyModeWithoutAProxyThrows() {
            // An empty lookup result counts as no proxy. Forced system_proxy then throws instead
            // of falling back to direct.
            Assert.Throws<InvalidOperationException>(() => Program.SelectNetworkRoute("https://backend.test", "system_proxy", (origin, proxy) => false, () => string.Empty));
        }

        /// <summary>
        /// The null row is the matching baseline. Each other row changes exactly one saved field or
        /// the rendered Caddyfile, and that single change must break the match.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("networkPolicyVersion", 1)]
        [InlineData("usedRuntimeResolvedAddress", true)]
        [InlineData("officialBackendOrigin", "https://other.test")]
        [InlineData("selectedMode", "system_proxy")]
        [InlineData("requestedMode", "direct")]
        [InlineData("proxyConfigHash", "0")]
        [InlineData("Caddyfile", "http://127.0.0.1:38082")]
        public void RouteStateMatchesOnlyTheStateWrittenForTheRoute(string changedField, object value) {
            NetworkRoute route = Program.SelectNetworkRoute("https://backend.test", "auto", (origin, proxy) => true, () => string.Empty);
            // The route is direct with no proxy, so the saved hash is that of the empty proxy
            // string.
            Dictionary<string, object> state = new Dictionary<string, object> { { "networkPolicyVersion", 2 }, { "usedRuntimeResolvedAddress", false }, { "officialBackendOrigin", "https://backend.test" }, { "selectedMode", "direct" }, { "requestedMode", "auto" }, { "proxyConfigHash", Program.ProxyConfigHash(string.Empty) } };
            // The baseline passes the same Caddyfile text twice. The Caddyfile row changes the
            // port to 38082, so the texts no longer match.
            string rendered = "http://127.0.0.1:38081";
            if (changedField == "Caddyfile") rendered = (string)value; else if (changedField != null) state[changedField] = value;
            Assert.Equal(changedField == null, Program.RouteStateMatches(rendered, "http://127.0.0.1:38081", state, route, "auto"));
        }

        /// <summary>
        /// A path, a query or userinfo each makes the origin more than origin-only. The ports 1023
        /// and 65536 sit just outside 1024 to 65535.
        /// </summary>
        [Theory]
        [InlineData("{\"cloudBackendOrigin\":\"https://localhost:38443/api\"}", "cloudBackendOrigin must be an origin-only HTTPS URL.")]
        [InlineData("{\"cloudBackendOrigin\":\"https://localhost:38443/?q=1\"}", "cloudBackendOrigin must be an origin-only HTTPS URL.")]
        [InlineData("{\"cloudBackendOrigin\":\"https://user@localhost:38443\"}", "cloudBackendOrigin must be an origin-only HTTPS URL.")]
        [InlineData("{\"cloudBackendOrigin\":\"https://localhost:38443\",\"networkMode\":\"vpn\"}", "networkMode must be auto, direct, or system_proxy.")]
        [InlineData("{\"cloudBackendOrigin\":\"https://localhost:38443\",\"preferredPort\":1023}", "preferredPort must be between 1024 and 65535.")]
        [InlineData("{\"cloudBackendOrigin\":\"https://localhost:38443\",\"preferredPort\":65536}", "preferredPort must be between 1024 and 65535.")]
        public void InvalidConfigFailsBeforeCaddyStarts(string config, string message) {
            using (LauncherRun launcher = new LauncherRun()) {
                launcher.WriteConfig(config);
                Assert.Equal(1, launcher.Run("start", "--silent"));
                Assert.Contains("InvalidDataException: " + message, launcher.LauncherLog);
                // No pid file shows that validation stopped start before Caddy was launched.
                Assert.False(File.Exists(launcher.PidFile));
            }
        }

        [Fact]
        public void StartTakesTheNextFreePortWhenThePreferredOneIsHeld() {
            // Holding 38081 on loopback forces the port search to move on. The test expects the
            // next port up, 38082.
            TcpListener held = new TcpListener(IPAddress.Loopback, 38081);
            held.Start();
            try {
                using (LauncherRun launcher = new LauncherRun()) {
                    launcher.WriteConfig("auto", 38081);
                    Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
                    Assert.Equal(38082, launcher.LocalPort);
                }
            } finally { held.Stop(); }
        }

        [Fact]
        public void HttpsProxyVariableWinsAndABareHostGetsHttp() {
            using (LauncherRun launcher = new LauncherRun()) {
                launcher.Environment["HTTPS_PROXY"] = DeadProxy;
                launcher.Environment["HTTP_PROXY"] = "http://127.0.0.1:8";
                AssertUnprobedSystemProxy(launcher, "http://" + DeadProxy);
            }
        }

        [Theory]
        [InlineData("http=127.0.0.1:8;https=" + DeadProxy)]
        [InlineData("https=" + DeadProxy)]
        public void RegistryProxyListGivesItsHttpsEntry(string proxyServer) {
            const string path = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";
            // The first key that this test creates is removed afterwards; values it overwrote are put back.
            string created = null;
            string[] parts = path.Split('\\');
            // Walks the path from its first segment and records the shallowest segment missing.
            // Deleting that subtree later removes exactly what CreateSubKey adds.
            for (int count = 1; count <= parts.Length && created == null; count++) {
                string candidate = string.Join("\\", parts, 0, count);
                using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(candidate)) if (existing == null) created = candidate;
            }
            // A null read back means the value did not exist before, and Restore then deletes it.
            object enable = null, server = null;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) {
                enable = key.GetValue("ProxyEnable"); server = key.GetValue("ProxyServer");
                key.SetValue("ProxyEnable", 1); key.SetValue("ProxyServer", proxyServer);
                // Flushing lets the launcher, a separate process, read the new values.
                key.Flush();
            }
            try {
                using (LauncherRun launcher = new LauncherRun()) {
                    AssertUnprobedSystemProxy(launcher, "http://" + DeadProxy);
                }
            } finally {
                // If the whole path already existed, only the two values are put back as they
                // were.
                if (created != null) Registry.CurrentUser.DeleteSubKeyTree(created);
                else using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) { Restore(key, "ProxyEnable", enable); Restore(key, "ProxyServer", server); key.Flush(); }
            }
        }

        [Fact]
        public void ChangedNetworkModeReplacesTheRunningCaddy() {
            using (LauncherRun launcher = new LauncherRun()) {
                launcher.WriteConfig("auto", 38081);
                Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
                int pid = launcher.CaddyPid;
                launcher.WriteConfig("direct", 38081);
                Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
                // The config's networkMode changed from auto to direct, so the saved state no
                // longer matches and start replaces Caddy with a new pid.
                Assert.NotEqual(pid, launcher.CaddyPid);
                Assert.Equal("direct", launcher.RouteState["requestedMode"]);
            }
        }

        private static void AssertUnprobedSystemProxy(LauncherRun launcher, string expectedProxy) {
            // Mono never sends loopback through a proxy, so only a backend that does not answer
            // makes the probe fail.
            launcher.WriteConfig("{\"cloudBackendOrigin\":\"https://localhost:9\",\"networkMode\":\"system_proxy\"}");
            // Start still exits 0 with the probe failing, because forced system_proxy keeps its
            // route.
            Assert.Equal(0, launcher.Run("start", "--no-browser", "--silent"));
            Dictionary<string, object> state = launcher.RouteState;
            Assert.Equal("system_proxy", state["selectedMode"]);
            Assert.Equal(false, state["probeSucceeded"]);
            // The state keeps only a hash of the proxy, so the expected proxy is hashed the same
            // way to compare.
            Assert.Equal(Program.ProxyConfigHash(expectedProxy), state["proxyConfigHash"]);
        }

        private static void Restore(RegistryKey key, string name, object value) {
            // Passing false makes DeleteValue not throw when the value is already absent.
            if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
        }
    }
}
