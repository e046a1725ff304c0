/*
 * Runs three commands: start brings up a local Caddy proxy that serves the bundled frontend and
 * forwards to a cloud backend, stop kills the recorded Caddy process, and logs opens the log
 * folder in Explorer. Start copies the config template on first run, validates the config and
 * probes which network route reaches the backend. It then either reuses a running Caddy whose
 * saved route state and rendered Caddyfile still match, or renders a new Caddyfile, records route
 * state, launches Caddy and waits for its port. The PID file, rendered Caddyfile and route-state
 * JSON are the state shared between runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeldaRel.Launcher {
    internal static class Program {
        /// <summary>
        /// One shared serializer reads the user config and route state and writes route state; JSON
        /// objects come back as Dictionary&lt;string, object&gt;.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// DefaultPort applies when the config has no usable preferredPort; MaximumPort caps the
        /// port search unless the preferred port is already above it.
        /// </summary>
        private const int DefaultPort = 38081;
        private const int MaximumPort = 38120;

        [STAThread]
        private static int Main(string[] arguments) {
            LauncherPaths paths = new LauncherPaths();
            // --silent is read before the try block so that a failing command can still suppress
            // the error dialog.
            bool silent = HasArgument(arguments, "--silent");
            try {
                // FirstCommand falls back to start, so running with no arguments or only flags
                // starts the frontend.
                string command = FirstCommand(arguments);
                if (command == "stop") { StopLocalService(paths); return 0; }
                if (command == "logs") { OpenLogs(paths); return 0; }
                if (command != "start") throw new InvalidOperationException("Supported commands are start, stop, and logs.");
                bool noBrowser = HasArgument(arguments, "--no-browser");
                bool desktopWindow = HasArgument(arguments, "--desktop-window");
                StartLocalFrontend(paths, noBrowser, desktopWindow);
                return 0;
            } catch (Exception exception) {
                // Only the exception type and message are logged; the process then exits with 1.
                AppendLog(paths, "ERROR", exception.GetType().Name + ": " + exception.Message);
                if (!silent) MessageBox.Show("TeldaRel could not start. Open the TeldaRel logs folder for details.\r\n\r\n" + exception.Message, "TeldaRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static string FirstCommand(string[] arguments) {
            // Returns the first argument that is start, stop or logs after trimming and
            // lowercasing, so flags and other words before it are skipped; for example, "--silent
            // STOP" yields stop. Null arrays and null entries are tolerated.
            foreach (string raw in arguments ?? new string[0]) { string value = (raw ?? string.Empty).Trim().ToLowerInvariant(); if (value == "start" || value == "stop" || value == "logs") return value; }
            return "start";
        }

        private static bool HasArgument(string[] arguments, string expected) {
            // Matches flags exactly but case-insensitively, so --SILENT counts while --silent=true
            // does not.
            return (arguments ?? new string[0]).Any(value => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Order matters: directories and bundled files are checked first, the config is read and
        /// the route probed before any running Caddy is touched, and route state is written before
        /// Caddy starts so a later run can compare against it.
        /// </summary>
        private static void StartLocalFrontend(LauncherPaths paths, bool noBrowser, bool desktopWindow) {
            EnsureDirectories(paths);
            AssertFile(paths.AppRoot, "local frontend app directory", true);
            AssertFile(paths.CaddyExecutable, "local frontend proxy executable", false);
            AssertFile(paths.CaddyTemplate, "Caddyfile template", false);
            AssertFile(paths.ConfigTemplate, "TeldaRel local config template", false);
            // The template is copied only when no user config exists and never overwrites, so
            // existing user edits are kept.
            if (!File.Exists(paths.UserConfig)) File.Copy(paths.ConfigTemplate, paths.UserConfig, false);
            LauncherConfiguration configuration = ReadConfiguration(paths.UserConfig);
            NetworkRoute route = ResolveNetworkRoute(configuration.CloudBackendOrigin, configuration.NetworkMode);
            // A running Caddy is found only through the PID file, and only if its executable path
            // matches the bundled one.
            Process process = GetOwnedCaddyProcess(paths);
            int port = configuration.PreferredPort;
            // A Caddy started for a different route, proxy or Caddyfile is killed and its PID file
            // removed, so a fresh one is started below.
            if (process != null && !CanReuseNetworkRoute(paths, configuration, route)) {
                process.Kill();
                process.WaitForExit(5000);
                DeleteFileIfPresent(paths.PidFile);
                process.Dispose();
                process = null;
            }
            if (process != null) {
                // When reusing, the port comes from saved route state rather than the preferred
                // port, since the running Caddy may be on a later port from the search.
                port = ReadRecordedLocalPort(paths.NetworkRouteState, configuration.PreferredPort);
            } else {
                // The port is only probed and released here; Caddy binds it itself, and
                // WaitForLocalPort below confirms it is listening.
                port = FindAvailablePort(configuration.PreferredPort);
                RenderCaddyfile(paths, route, port);
                WriteNetworkRouteState(paths, configuration.NetworkMode, route, port);
                Process newProcess = StartCaddy(paths, route);
                try {
                    // The PID is written before waiting, so a successful start leaves a record for
                    // later starts and for stop.
                    File.WriteAllText(paths.PidFile, newProcess.Id.ToString(CultureInfo.InvariantCulture), Encoding.ASCII);
                    WaitForLocalPort(port, 5000);
                } catch (Exception) {
                    if (!newProcess.HasExited) {
                        newProcess.Kill();
                        newProcess.WaitForExit(5000);
                    }
                    DeleteFileIfPresent(paths.PidFile);
                    throw;
                }
                finally { newProcess.Dispose(); }
                AppendLog(paths, "INFO", "Started local frontend mode=" + route.Mode + " resolved=" + route.UsedResolvedAddress.ToString(CultureInfo.InvariantCulture) + " port=" + port.ToString(CultureInfo.InvariantCulture));
            }
            string localUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            if (!noBrowser && configuration.OpenBrowser) {
                if (desktopWindow) StartDesktopWindow(paths, localUrl);
                else OpenWithShell(localUrl);
            }
        }

        private static void EnsureDirectories(LauncherPaths paths) {
            Directory.CreateDirectory(paths.UserConfigDirectory); Directory.CreateDirectory(paths.UserLogsDirectory); Directory.CreateDirectory(paths.UserLauncherDirectory);
        }
        private static void AssertFile(string path, string label, bool directory) {
            bool exists = directory ? Directory.Exists(path) : File.Exists(path);
            // Throws FileNotFoundException even for a missing directory; Main shows its message
            // either way.
            if (!exists) throw new FileNotFoundException("Missing " + label + ": " + path);
        }

        /// <summary>
        /// Validates each setting: cloudBackendOrigin must be an origin-only HTTPS URL, networkMode
        /// defaults to auto, preferredPort defaults to 38081 and must lie in 1024 to 65535, and
        /// openBrowser defaults to true. The origin is stored without the trailing slash that Uri
        /// adds.
        /// </summary>
        private static LauncherConfiguration ReadConfiguration(string path) {
            object parsed = Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8));
            Dictionary<string, object> values = parsed as Dictionary<string, object>;
            if (values == null) throw new InvalidDataException("TeldaRel local configuration must be a JSON object.");
            string origin = GetString(values, "cloudBackendOrigin"); Uri uri = ValidateBackendOrigin(origin);
            string networkMode = NormalizeNetworkMode(GetString(values, "networkMode"));
            int port = GetInt(values, "preferredPort", DefaultPort);
            if (port < 1024 || port > 65535) throw new InvalidDataException("preferredPort must be between 1024 and 65535.");
            return new LauncherConfiguration { CloudBackendOrigin = uri.AbsoluteUri.TrimEnd('/'), NetworkMode = networkMode, PreferredPort = port, OpenBrowser = GetBool(values, "openBrowser", true) };
        }
        /// <summary>
        /// Missing or null keys give an empty string; any other value, numbers included, is
        /// converted with the invariant culture and trimmed.
        /// </summary>
        private static string GetString(Dictionary<string, object> values, string key) { object value; if (!values.TryGetValue(key, out value) || value == null) return string.Empty; return Convert.ToString(value, CultureInfo.InvariantCulture).Trim(); }
        /// <summary>
        /// Missing, null or unparseable values give the fallback; 38090 and "38090" both parse to
        /// the same port, while 38090.5 falls back.
        /// </summary>
        private static int GetInt(Dictionary<string, object> values, string key, int fallback) { object value; if (!values.TryGetValue(key, out value) || value == null) return fallback; int parsed; return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback; }
        /// <summary>
        /// Accepts a JSON boolean or a string bool.TryParse understands, such as "False"; anything
        /// else gives the fallback.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> values, string key, bool fallback) { object value; if (!values.TryGetValue(key, out value) || value == null) return fallback; if (value is bool) return (bool)value; bool parsed; return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback; }
        private static Uri ValidateBackendOrigin(string value) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(uri.UserInfo) || (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/") || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidDataException("cloudBackendOrigin must be an origin-only HTTPS URL.");
            return uri;
        }

        private static string NormalizeNetworkMode(string value) {
            // Blank means auto; other values are trimmed and lowercased before checking against
            // the three allowed modes.
            string normalized = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim().ToLowerInvariant();
            if (normalized != "auto" && normalized != "direct" && normalized != "system_proxy") throw new InvalidDataException("networkMode must be auto, direct, or system_proxy.");
            return normalized;
        }

        private static int FindAvailablePort(int preferredPort) {
            // The search runs from the preferred port up to 38120; a preferred port above that is
            // tried alone, since end then equals start. For example, 38081 tries 38081 through
            // 38120, while 40000 tries only 40000.
            int start = Math.Max(preferredPort, 1024); int end = Math.Max(MaximumPort, start);
            for (int candidate = start; candidate <= end; candidate++) {
                TcpListener listener = null;
                // A port counts as free if a loopback listener starts on it; the listener is
                // always stopped in finally, so the port is reported but not held.
                try { listener = new TcpListener(IPAddress.Loopback, candidate); listener.Start(); return candidate; } catch (SocketException) { } finally { if (listener != null) listener.Stop(); }
            }
            throw new InvalidOperationException("No available local TeldaRel port found between " + start.ToString(CultureInfo.InvariantCulture) + " and " + end.ToString(CultureInfo.InvariantCulture) + ".");
        }
        private static NetworkRoute ResolveNetworkRoute(string origin, string requestedMode) {
            // Binds the real HTTP probe and proxy lookup; SelectNetworkRoute takes them as
            // delegates so its choice can run with other implementations.
            return SelectNetworkRoute(origin, requestedMode, TestBackendHealth, GetSystemProxyUrl);
        }

        /// <summary>
        /// Picks how Caddy reaches the backend. auto and direct first probe /health directly, and
        /// success gives a direct route; direct stops there even on failure. Otherwise the system
        /// proxy is probed, and success gives a system_proxy route. system_proxy mode then falls
        /// back to an unproven proxy route or throws if no proxy exists, and auto with nothing
        /// working ends on an unproven direct route. ProbeSucceeded records whether the chosen
        /// route answered.
        /// </summary>
        internal static NetworkRoute SelectNetworkRoute(string origin, string requestedMode, Func<string, string, bool> health, Func<string> systemProxy) {
            Uri backendUri = ValidateBackendOrigin(origin);
            string mode = NormalizeNetworkMode(requestedMode);
            string normalizedOrigin = backendUri.AbsoluteUri.TrimEnd('/');
            if (mode == "auto" || mode == "direct") {
                if (health(normalizedOrigin, null)) return NewNetworkRoute(backendUri, "direct", normalizedOrigin, string.Empty, false, true);
                if (mode == "direct") return NewNetworkRoute(backendUri, "direct", normalizedOrigin, string.Empty, false, false);
            }
            string proxy = systemProxy();
            // In auto mode this is reached only after the direct probe failed; in system_proxy
            // mode it is the first probe.
            if (!string.IsNullOrEmpty(proxy) && health(normalizedOrigin, proxy)) return NewNetworkRoute(backendUri, "system_proxy", normalizedOrigin, proxy, false, true);
            if (mode == "system_proxy") {
                if (string.IsNullOrEmpty(proxy)) throw new InvalidOperationException("networkMode system_proxy requires a configured user system proxy.");
                return NewNetworkRoute(backendUri, "system_proxy", normalizedOrigin, proxy, false, false);
            }
            return NewNetworkRoute(backendUri, "direct", normalizedOrigin, string.Empty, false, false);
        }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the proxy URL, null treated as empty, so route
        /// state can detect a proxy change without storing the URL.
        /// </summary>
        internal static string ProxyConfigHash(string value) {
            using (SHA256 sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", "").ToLowerInvariant();
            }
        }
        internal static bool RouteStateMatches(string actual, string expected, Dictionary<string, object> state, NetworkRoute route, string requestedMode) {
            // Reuse needs saved state of version 2 that did not use a resolved address and matches
            // the backend origin, chosen mode, requested mode and proxy hash, plus a rendered
            // Caddyfile equal to the one that would be rendered now. A missing
            // usedRuntimeResolvedAddress counts as true, so incomplete state is not reused.
            return state != null && GetInt(state, "networkPolicyVersion", 0) == 2 && !GetBool(state, "usedRuntimeResolvedAddress", true) && GetString(state, "officialBackendOrigin") == route.BackendOrigin && GetString(state, "selectedMode") == route.Mode && GetString(state, "requestedMode") == requestedMode && GetString(state, "proxyConfigHash") == ProxyConfigHash(route.ProxyUrl) && string.Equals(actual, expected, StringComparison.Ordinal);
        }
        private static bool CanReuseNetworkRoute(LauncherPaths paths, LauncherConfiguration configuration, NetworkRoute route) {
            try {
                // Any read or parse failure, a missing file included, lands in the catch and means
                // no reuse.
                Dictionary<string, object> state = Json.DeserializeObject(File.ReadAllText(paths.NetworkRouteState, Encoding.UTF8)) as Dictionary<string, object>;
                int port = ReadRecordedLocalPort(paths.NetworkRouteState, configuration.PreferredPort);
                // The expected Caddyfile is rebuilt with the recorded port, so a changed template,
                // app path or route gives different text and forces a restart.
                if (!RouteStateMatches(File.ReadAllText(paths.RenderedCaddyfile, Encoding.UTF8), BuildCaddyfile(paths, route, port), state, route, configuration.NetworkMode)) return false;
                // When the fresh probe succeeded, the running Caddy must also answer /health with
                // 200 through its local port; when the probe failed, matching state alone is
                // enough.
                return !route.ProbeSucceeded || TestBackendHealth("http://127.0.0.1:" + port, null);
            } catch (Exception) { return false; }
        }
        private static int BackendPort(Uri uri) { return uri.IsDefaultPort ? 443 : uri.Port; }
        private static NetworkRoute NewNetworkRoute(Uri backendUri, string mode, string dialOrigin, string proxyUrl, bool usedResolvedAddress, bool probeSucceeded) {
            return new NetworkRoute { Mode = mode, BackendOrigin = backendUri.AbsoluteUri.TrimEnd('/'), DialOrigin = dialOrigin.TrimEnd('/'), TlsServerName = backendUri.DnsSafeHost, HostHeader = backendUri.Authority, ProxyUrl = proxyUrl ?? string.Empty, UsedResolvedAddress = usedResolvedAddress, ProbeSucceeded = probeSucceeded };
        }

        private static bool TestTcpAddress(string address, int port, int timeoutMilliseconds) {
            // Waits up to the timeout for a TCP connect; a timeout or SocketException gives false,
            // and the client is disposed either way.
            using (TcpClient client = new TcpClient()) { try { IAsyncResult pending = client.BeginConnect(address, port, null, null); if (!pending.AsyncWaitHandle.WaitOne(timeoutMilliseconds)) return false; client.EndConnect(pending); return client.Connected; } catch (SocketException) { return false; } }
        }
        /// <summary>
        /// Sets the process-wide protocol to TLS 1.2, then GETs origin/health with 3-second
        /// timeouts, no redirects, and either the given proxy or no proxy at all. Only a 200
        /// counts; error statuses and network failures arrive as WebException and give false.
        /// </summary>
        private static bool TestBackendHealth(string origin, string proxyUrl) {
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin.TrimEnd('/') + "/health");
                request.Method = "GET"; request.Timeout = 3000; request.ReadWriteTimeout = 3000; request.AllowAutoRedirect = false;
                request.Proxy = string.IsNullOrEmpty(proxyUrl) ? null : new WebProxy(proxyUrl);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return response.StatusCode == HttpStatusCode.OK;
            } catch (WebException) { return false; }
        }
        /// <summary>
        /// Looks first in HTTPS_PROXY, HTTP_PROXY and ALL_PROXY in that order, then in the current
        /// user's Internet Settings, where ProxyEnable must be 1. An empty string means no proxy,
        /// and registry errors also give empty.
        /// </summary>
        private static string GetSystemProxyUrl() {
            string[] variables = new string[] { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY" };
            foreach (string name in variables) { string value = NormalizeProxyUrl(Environment.GetEnvironmentVariable(name)); if (!string.IsNullOrEmpty(value)) return value; }
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings")) {
                    if (key == null || Convert.ToInt32(key.GetValue("ProxyEnable", 0), CultureInfo.InvariantCulture) != 1) return string.Empty;
                    string proxy = Convert.ToString(key.GetValue("ProxyServer", string.Empty), CultureInfo.InvariantCulture).Trim();
                    // A per-scheme list such as "http=a:80;https=b:443", or a single "https=b:443",
                    // yields the https entry, else the http entry; if neither exists, no proxy is used.
                    if (proxy.Contains("=")) {
                        Dictionary<string, string> items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string part in proxy.Split(';')) { string[] pair = part.Split(new[] { '=' }, 2); if (pair.Length == 2) items[pair[0].Trim()] = pair[1].Trim(); }
                        string selected;
                        if (!items.TryGetValue("https", out selected) && !items.TryGetValue("http", out selected)) return string.Empty;
                        proxy = selected;
                    }
                    return NormalizeProxyUrl(proxy);
                }
            } catch (Exception) { return string.Empty; }
        }
        private static string NormalizeProxyUrl(string value) {
            string candidate = (value ?? string.Empty).Trim(); if (candidate.Length == 0) return string.Empty;
            if (!candidate.Contains("://")) candidate = "http://" + candidate;
            Uri uri; if (!Uri.TryCreate(candidate, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return string.Empty;
            return uri.AbsoluteUri.TrimEnd('/');
        }

        /// <summary>
        /// Written as UTF-8 without a byte-order mark.
        /// </summary>
        private static void RenderCaddyfile(LauncherPaths paths, NetworkRoute route, int localPort) { File.WriteAllText(paths.RenderedCaddyfile, BuildCaddyfile(paths, route, localPort), new UTF8Encoding(false)); }
        /// <summary>
        /// Fills six {$NAME} placeholders by plain text replacement, with Windows paths turned to
        /// forward slashes; any other placeholder in the template is left untouched.
        /// </summary>
        private static string BuildCaddyfile(LauncherPaths paths, NetworkRoute route, int localPort) {
            string content = File.ReadAllText(paths.CaddyTemplate, Encoding.UTF8);
            return content.Replace("{$LOCAL_WEB_PORT}", localPort.ToString(CultureInfo.InvariantCulture)).Replace("{$APP_ROOT}", paths.AppRoot.Replace('\\', '/')).Replace("{$CADDY_LOG_FILE}", paths.CaddyLog.Replace('\\', '/')).Replace("{$CLOUD_BACKEND_DIAL_ORIGIN}", route.DialOrigin).Replace("{$CLOUD_BACKEND_TLS_SERVER_NAME}", route.TlsServerName).Replace("{$CLOUD_BACKEND_HOST}", route.HostHeader);
        }

        /// <summary>
        /// Records the inputs that decided the route and the port in use for RouteStateMatches and
        /// ReadRecordedLocalPort on the next start; checkedAtUtc, proxyConfigured and
        /// probeSucceeded are written but not part of the reuse check.
        /// </summary>
        private static void WriteNetworkRouteState(LauncherPaths paths, string requestedMode, NetworkRoute route, int localPort) {
            Dictionary<string, object> state = new Dictionary<string, object>();
            state["networkPolicyVersion"] = 2;
            state["proxyConfigHash"] = ProxyConfigHash(route.ProxyUrl);
            state["requestedMode"] = requestedMode;
            state["selectedMode"] = route.Mode;
            state["officialBackendOrigin"] = route.BackendOrigin;
            state["usedRuntimeResolvedAddress"] = route.UsedResolvedAddress;
            state["proxyConfigured"] = !string.IsNullOrEmpty(route.ProxyUrl);
            state["probeSucceeded"] = route.ProbeSucceeded;
            state["localPort"] = localPort;
            state["checkedAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            File.WriteAllText(paths.NetworkRouteState, Json.Serialize(state), new UTF8Encoding(false));
        }

        /// <summary>
        /// A missing file, bad JSON or absent localPort gives the fallback, which callers pass as
        /// the preferred port.
        /// </summary>
        private static int ReadRecordedLocalPort(string path, int fallback) {
            try {
                Dictionary<string, object> state = Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (state == null) return fallback;
                return GetInt(state, "localPort", fallback);
            } catch (Exception) { return fallback; }
        }
        private static Process StartCaddy(LauncherPaths paths, NetworkRoute route) {
            ProcessStartInfo info = new ProcessStartInfo { FileName = paths.CaddyExecutable, Arguments = "run --config " + QuoteArgument(paths.RenderedCaddyfile), WorkingDirectory = paths.InstallRoot, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Builds NO_PROXY for Caddy from any inherited entries plus the loopback names,
            // deduplicated case-insensitively.
            StringDictionary env = info.EnvironmentVariables; string existingNoProxy = env["NO_PROXY"] ?? string.Empty; HashSet<string> noProxyItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (string raw in existingNoProxy.Split(',')) { string item = raw.Trim(); if (item.Length > 0) noProxyItems.Add(item); } noProxyItems.Add("127.0.0.1"); noProxyItems.Add("localhost"); noProxyItems.Add("::1");
            Uri backendUri = new Uri(route.BackendOrigin);
            // In proxy mode Caddy gets the proxy in HTTP_PROXY and HTTPS_PROXY and the backend
            // host is taken out of NO_PROXY; otherwise every proxy variable is removed and the
            // backend host added, so Caddy connects directly.
            if (route.Mode == "system_proxy") { env["HTTP_PROXY"] = route.ProxyUrl; env["HTTPS_PROXY"] = route.ProxyUrl; env.Remove("ALL_PROXY"); noProxyItems.Remove(backendUri.Host); }
            else { env.Remove("HTTP_PROXY"); env.Remove("HTTPS_PROXY"); env.Remove("ALL_PROXY"); noProxyItems.Add(backendUri.Host); }
            // Sorting makes the same inputs always give the same NO_PROXY string.
            env["NO_PROXY"] = string.Join(",", noProxyItems.OrderBy(item => item).ToArray());
            Process process = Process.Start(info);
            if (process == null) throw new InvalidOperationException("Unable to start the TeldaRel local proxy.");
            return process;
        }
        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any inner quotes.
        /// </summary>
        private static string QuoteArgument(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\""; }

        private static void WaitForLocalPort(int port, int timeoutMilliseconds) {
            Stopwatch timer = Stopwatch.StartNew();
            // Polls every 100 ms with 250 ms connect attempts until the port accepts or about five
            // seconds pass, then throws TimeoutException.
            while (timer.ElapsedMilliseconds < timeoutMilliseconds) { if (TestTcpAddress("127.0.0.1", port, 250)) return; Thread.Sleep(100); }
            throw new TimeoutException("TeldaRel local proxy did not start in time.");
        }
        /// <summary>
        /// Returns the PID file's process only if it still runs, its name begins with caddy and its
        /// path is the bundled caddy.exe; if the file exists but any check fails, the stale PID
        /// file is deleted and null returned.
        /// </summary>
        private static Process GetOwnedCaddyProcess(LauncherPaths paths) {
            if (!File.Exists(paths.PidFile)) return null;
            int processId;
            if (!int.TryParse(File.ReadAllText(paths.PidFile).Trim(), out processId)) { DeleteFileIfPresent(paths.PidFile); return null; }
            try {
                // GetProcessById throws ArgumentException when no process with that id is running.
                Process process = Process.GetProcessById(processId);
                if (!process.ProcessName.StartsWith("caddy", StringComparison.OrdinalIgnoreCase) || !ProcessPathMatches(process, paths.CaddyExecutable)) { process.Dispose(); DeleteFileIfPresent(paths.PidFile); return null; }
                return process;
            } catch (ArgumentException) { DeleteFileIfPresent(paths.PidFile); return null; }
        }
        private static bool ProcessPathMatches(Process process, string expectedPath) {
            // Any failure reading the process path, such as access being refused, counts as no
            // match.
            try { string actual = Path.GetFullPath(process.MainModule.FileName); string expected = Path.GetFullPath(expectedPath); return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase); } catch (Exception) { return false; }
        }
        private static void StopLocalService(LauncherPaths paths) {
            EnsureDirectories(paths);
            Process process = GetOwnedCaddyProcess(paths);
            // Waits up to five seconds after Kill; the PID file is deleted whether or not a
            // process was found.
            if (process != null) { process.Kill(); process.WaitForExit(5000); AppendLog(paths, "INFO", "Stopped local frontend process=" + process.Id.ToString(CultureInfo.InvariantCulture)); process.Dispose(); }
            DeleteFileIfPresent(paths.PidFile);
        }
        /// <summary>
        /// The logs directory is created first so Explorer always has a folder to open.
        /// </summary>
        private static void OpenLogs(LauncherPaths paths) { EnsureDirectories(paths); Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = QuoteArgument(paths.UserLogsDirectory), UseShellExecute = true }); }

        /// <summary>
        /// Opens the URL as an Edge app window using its own profile directory under the user root;
        /// without Edge, the URL goes to the shell's default handler.
        /// </summary>
        private static void StartDesktopWindow(LauncherPaths paths, string url) {
            string edge = ResolveEdgeExecutable();
            if (string.IsNullOrEmpty(edge)) { OpenWithShell(url); return; }
            string dataDirectory = Path.Combine(paths.UserRoot, "desktop-window"); Directory.CreateDirectory(dataDirectory);
            Process.Start(new ProcessStartInfo { FileName = edge, Arguments = "--app=" + QuoteArgument(url) + " --user-data-dir=" + QuoteArgument(dataDirectory) + " --new-window --no-first-run", WorkingDirectory = paths.InstallRoot, UseShellExecute = true });
        }
        private static string ResolveEdgeExecutable() {
            // Checks both Program Files locations and then the per-user install, in that order;
            // null if none exists.
            string[] candidates = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe") };
            return candidates.FirstOrDefault(candidate => File.Exists(candidate));
        }
        private static void OpenWithShell(string target) { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
        private static void DeleteFileIfPresent(string path) { if (File.Exists(path)) File.Delete(path); }
        private static void AppendLog(LauncherPaths paths, string level, string message) {
            // Each line is a UTC ISO 8601 timestamp, the level and the message; logging failures
            // are swallowed so they never replace the error being reported.
            try { Directory.CreateDirectory(paths.UserLogsDirectory); File.AppendAllText(paths.LauncherLog, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine, new UTF8Encoding(false)); } catch (Exception) { }
        }
    }
}
