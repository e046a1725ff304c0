/*
 * Holds two plain data records: the validated settings read from the user's JSON config, and the
 * backend route picked for the local Caddy proxy, whose fields fill the Caddyfile template and the
 * saved route state.
 */
namespace TeldaRel.Launcher {
    internal sealed class LauncherConfiguration {
        internal string CloudBackendOrigin { get; set; }
        internal string NetworkMode { get; set; }
        internal int PreferredPort { get; set; }
        internal bool OpenBrowser { get; set; }
    }

    internal sealed class NetworkRoute {
        internal string Mode { get; set; }
        internal string BackendOrigin { get; set; }
        internal string DialOrigin { get; set; }
        internal string TlsServerName { get; set; }
        internal string HostHeader { get; set; }
        internal string ProxyUrl { get; set; }
        internal bool UsedResolvedAddress { get; set; }
        internal bool ProbeSucceeded { get; set; }
    }
}
