/*
 * Computes every path the launcher uses, all at construction. Read-only install assets sit under
 * the launcher's own directory, while config, logs, the rendered Caddyfile, the PID file and route
 * state sit under a per-user root. Program builds one instance per run and passes it to every
 * step, so all steps agree on locations. No directory is created here; callers create them before
 * writing.
 */
using System;
using System.IO;

namespace TeldaRel.Launcher {
    internal sealed class LauncherPaths {
        internal LauncherPaths() {
            // The install root is the directory holding the running launcher, so the app, runtime
            // and config template must ship beside it.
            InstallRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            AppRoot = Path.Combine(InstallRoot, "app");
            RuntimeRoot = Path.Combine(InstallRoot, "runtime");
            ConfigTemplate = Path.Combine(InstallRoot, "config", "teldarel.local.example.json");
            CaddyTemplate = Path.Combine(RuntimeRoot, "Caddyfile.template");
            CaddyExecutable = Path.Combine(RuntimeRoot, "caddy.exe");
            // TELDAREL_USER_ROOT moves all per-user state; a blank or whitespace value counts as
            // unset and falls back to LocalApplicationData\TeldaRel.
            string overridden = Environment.GetEnvironmentVariable("TELDAREL_USER_ROOT");
            // An override is made absolute with GetFullPath, so a relative value resolves against
            // the working directory at launch.
            UserRoot = string.IsNullOrWhiteSpace(overridden) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaRel") : Path.GetFullPath(overridden);
            UserConfigDirectory = Path.Combine(UserRoot, "config");
            UserLogsDirectory = Path.Combine(UserRoot, "logs");
            UserLauncherDirectory = Path.Combine(UserRoot, "launcher");
            UserConfig = Path.Combine(UserConfigDirectory, "teldarel.local.json");
            // The rendered Caddyfile, PID file and route state share the launcher directory;
            // Program reads them together to decide whether a running Caddy can be reused.
            RenderedCaddyfile = Path.Combine(UserLauncherDirectory, "Caddyfile");
            PidFile = Path.Combine(UserLauncherDirectory, "caddy.pid");
            CaddyLog = Path.Combine(UserLogsDirectory, "caddy.log");
            LauncherLog = Path.Combine(UserLogsDirectory, "launcher.log");
            NetworkRouteState = Path.Combine(UserLauncherDirectory, "network-route.json");
        }

        internal string InstallRoot { get; private set; }
        internal string AppRoot { get; private set; }
        internal string RuntimeRoot { get; private set; }
        internal string ConfigTemplate { get; private set; }
        internal string CaddyTemplate { get; private set; }
        internal string CaddyExecutable { get; private set; }
        internal string UserRoot { get; private set; }
        internal string UserConfigDirectory { get; private set; }
        internal string UserLogsDirectory { get; private set; }
        internal string UserLauncherDirectory { get; private set; }
        internal string UserConfig { get; private set; }
        internal string RenderedCaddyfile { get; private set; }
        internal string PidFile { get; private set; }
        internal string CaddyLog { get; private set; }
        internal string LauncherLog { get; private set; }
        internal string NetworkRouteState { get; private set; }
    }
}
