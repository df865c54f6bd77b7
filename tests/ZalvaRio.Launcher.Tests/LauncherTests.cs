/*
 * Exercises the launcher's update service against a local HTTP server, covering signature
 * rejection in the built launcher, URL resolution order, an unreachable server, and download and
 * staging with hash, origin and protected-path checks. It also covers starting the updater,
 * cleanup of old staging folders and log rotation. Each test gets its own temp root, and the
 * constructor points the data-dir variable at it so every service stages under that root. Dispose
 * clears the variables and deletes the root. DownloadAsync is non-public and is reached through
 * reflection, so a rename breaks those tests at run time, not at compile time.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using TaldeTix.OpenMU.ClientLauncher;
using ZalvaRio.LauncherUpdate;
using static ZalvaRio.Launcher.Tests.Helpers;

namespace ZalvaRio.Launcher.Tests;

/// <summary>
/// One class, so the tests that set the VMU_* variables never run in parallel with each other.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh root.
    /// </summary>
    private readonly string _root = TempDir();
    private readonly string _dataDir;

    public LauncherTests()
    {
        _dataDir = Path.Combine(_root, "data");
        // Points staging, backup and update logs at this test's data folder, as
        // DownloadStagesVerifiedFilesIntoAPlan checks.
        Environment.SetEnvironmentVariable(LauncherUpdateService.DataDirEnvironmentVariable, _dataDir);
    }

    public void Dispose()
    {
        // Environment variables are process-wide, so leaving them set would leak a URL or log
        // folder into later tests.
        foreach (var name in new[] { LauncherUpdateService.DataDirEnvironmentVariable, LauncherUpdateService.UrlEnvironmentVariable, "VMU_LAUNCHER_LOGDIR" })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_root, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is stopped again so the caller can bind the same
        // number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A static patch server on 127.0.0.1: path to bytes, 404 for anything else.</summary>
    private sealed class PatchServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Dictionary<string, byte[]> Files { get; } = new();
        public string BaseUrl { get; }

        public PatchServer()
        {
            // HttpListener prefixes must end in a slash; BaseUrl keeps it, so callers append paths
            // without a leading one.
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Serve runs in the background without being awaited. Closing the listener ends its
            // loop, either through IsListening or by GetContextAsync throwing.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Lookup uses the absolute path, so keys start with a slash, as in
                // /launcher/2.0.0/data/a.txt, and query strings are ignored.
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                // Closing sends the response; a missing file gets an empty body with status 404.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Replaces any earlier body, which lets a test tamper with a file after Manifest
        /// registered it.
        /// </summary>
        public void Add(string path, string content) => Files[path] = Encoding.UTF8.GetBytes(content);

        public void Dispose() => _listener.Close();
    }

    private static LauncherVersionInfo Manifest(PatchServer server)
    {
        // Each entry hashes the same text the server serves, so an untouched download verifies.
        var info = new LauncherVersionInfo { Version = "2.0.0", Exe = Exe, Files = [Entry(Exe, "new exe"), Entry("data/a.txt", "new a")] };
        // Files sit under the version folder beside the manifest URL that DownloadAsync receives,
        // which is where a successful download fetches them from.
        server.Add("/launcher/2.0.0/" + Exe, "new exe");
        server.Add("/launcher/2.0.0/data/a.txt", "new a");
        return info;
    }

    /// <summary>
    /// Arguments must match the method's order: manifest URI, manifest, progress, token. Exceptions
    /// inside an async method land in the returned task, so ThrowsAsync sees InvalidDataException
    /// rather than TargetInvocationException.
    /// </summary>
    private static Task<UpdatePlan> DownloadAsync(LauncherUpdateService service, PatchServer server, LauncherVersionInfo info) =>
        (Task<UpdatePlan>)typeof(LauncherUpdateService).GetMethod("DownloadAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, [new Uri(server.BaseUrl + "launcher/launcher-version.json"), info, new Progress<PatchProgress>(), CancellationToken.None])!;

    [Fact]
    public void StartRejectsUnsignedManifestAndLogsTheRun()
    {
        using var server = new PatchServer();
        server.Add("/launcher/launcher-version.json", JsonSerializer.Serialize(Manifest(server)));
        // Serves a .sig file beside the manifest that the test expects to fail verification.
        server.Add("/launcher/launcher-version.json.sig", Convert.ToBase64String(new byte[64]));
        // The child launcher gets its own environment: the update URL, the data folder and a log
        // folder under this test's root.
        var env = new Dictionary<string, string>
        {
            [LauncherUpdateService.UrlEnvironmentVariable] = server.BaseUrl + "launcher/launcher-version.json",
            [LauncherUpdateService.DataDirEnvironmentVariable] = _dataDir,
            ["VMU_LAUNCHER_LOGDIR"] = Path.Combine(_root, "log")
        };

        // Runs the built launcher from the test output folder with no arguments. Exit code 0 shows
        // a rejected update does not stop the launcher.
        var (exitCode, output) = Run(Path.Combine(AppContext.BaseDirectory, "ZalvaRio-Online-Launcher"), [], env);

        Assert.Equal(0, exitCode);
        Assert.Contains("Unavailable (Firma invalida)", output);
        Assert.Contains("Firma invalida", File.ReadAllText(Path.Combine(_root, "log", "launcher.log")));
        var updateLog = File.ReadAllText(Path.Combine(_dataDir, "launcher-update.log"));
        Assert.Contains("RECHAZADO", updateLog);
        // No updater line in the update log and no staging folder show that nothing was downloaded
        // or started after the rejection.
        Assert.DoesNotContain("Updater iniciado", updateLog);
        Assert.False(Directory.Exists(Path.Combine(_dataDir, "staging")));
    }

    [Fact]
    public void ResolveUpdateUrlPrefersEnvironmentThenConfigurationThenPatchBase()
    {
        const string patch = "http://127.0.0.1:8080/";
        // With no configured URL, launcher/launcher-version.json is appended to the patch base.
        // Surrounding spaces are trimmed, OFF disables updates, and non-HTTP or relative URLs give
        // null.
        Assert.Equal("http://127.0.0.1:8080/launcher/launcher-version.json", LauncherUpdateService.ResolveUpdateUrl(null, patch));
        Assert.Equal("http://127.0.0.1:9000/v.json", LauncherUpdateService.ResolveUpdateUrl(" http://127.0.0.1:9000/v.json ", patch));
        Assert.Null(LauncherUpdateService.ResolveUpdateUrl("OFF", patch));
        Assert.Null(LauncherUpdateService.ResolveUpdateUrl(null, null));
        Assert.Null(LauncherUpdateService.ResolveUpdateUrl("ftp://127.0.0.1/v.json", patch));
        Assert.Null(LauncherUpdateService.ResolveUpdateUrl("launcher/v.json", patch));

        // The environment variable overrides configuration, and its off check ignores case.
        Environment.SetEnvironmentVariable(LauncherUpdateService.UrlEnvironmentVariable, "https://127.0.0.1/env.json");
        Assert.Equal("https://127.0.0.1/env.json", LauncherUpdateService.ResolveUpdateUrl("http://127.0.0.1:9000/v.json", patch));
        Environment.SetEnvironmentVariable(LauncherUpdateService.UrlEnvironmentVariable, "off");
        Assert.Null(LauncherUpdateService.ResolveUpdateUrl("http://127.0.0.1:9000/v.json", patch));
    }

    [Fact]
    public async Task CheckWithNothingListeningIsUnavailable()
    {
        // Nothing listens on the port, so the connection fails. The check reports Unavailable with
        // no plan instead of throwing.
        var outcome = await new LauncherUpdateService().CheckAndPrepareAsync(
            $"http://127.0.0.1:{FreePort()}/launcher/launcher-version.json", new Progress<PatchProgress>(), CancellationToken.None);

        Assert.Equal(LauncherUpdateKind.Unavailable, outcome.Kind);
        Assert.Null(outcome.Plan);
    }

    [Fact]
    public async Task DownloadStagesVerifiedFilesIntoAPlan()
    {
        using var server = new PatchServer();
        var service = new LauncherUpdateService();

        var plan = await DownloadAsync(service, server, Manifest(server));

        // Staging is grouped by target version under the data folder, with the downloaded tree in
        // a files subfolder.
        var staging = Path.Combine(_dataDir, "staging", "2.0.0");
        Assert.Equal(staging, plan.StagingDir);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(staging, "files", Exe)));
        Assert.Equal("new a", File.ReadAllText(Path.Combine(staging, "files", "data", "a.txt")));
        // The plan keeps manifest order.
        Assert.Equal([Exe, "data/a.txt"], plan.Files.Select(f => f.Path));
        // AppDir is the running app's folder with no trailing separator.
        Assert.Equal(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), plan.AppDir);
        Assert.Equal(Exe, plan.Exe);
        // 1.0.0 is the current version the service sees in the test build. The text after the dash
        // varies, so only the prefix is checked.
        Assert.StartsWith(Path.Combine(_dataDir, "backup", "1.0.0-to-2.0.0-"), plan.BackupDir);
        // The plan records this process as the launcher the updater must wait for.
        Assert.Equal(Environment.ProcessId, plan.LauncherPid);
    }

    [Fact]
    public async Task DownloadRejectsBadHashForeignUrlAndProtectedPath()
    {
        using var server = new PatchServer();
        var service = new LauncherUpdateService();

        // Manifest registers good content, then the next line overwrites the served file, so its
        // hash no longer matches.
        var badHash = Manifest(server);
        server.Add("/launcher/2.0.0/data/a.txt", "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => DownloadAsync(service, server, badHash));

        // Manifest registers good content again; this time the entry's URL names a different port,
        // a second origin that must be refused.
        var foreign = Manifest(server);
        foreign.Files[1].Url = $"http://127.0.0.1:{FreePort()}/launcher/2.0.0/data/a.txt";
        await Assert.ThrowsAsync<InvalidDataException>(() => DownloadAsync(service, server, foreign));

        var prot = Manifest(server);
        // launcher.config.json is protected; the last assert shows it is rejected before it
        // reaches staging.
        prot.Files.Add(Entry("launcher.config.json", "{}"));
        server.Add("/launcher/2.0.0/launcher.config.json", "{}");
        await Assert.ThrowsAsync<InvalidDataException>(() => DownloadAsync(service, server, prot));
        Assert.False(File.Exists(Path.Combine(_dataDir, "staging", "2.0.0", "files", "launcher.config.json")));
    }

    [Fact]
    public async Task StartUpdaterInstallsTheStagedFiles()
    {
        using var server = new PatchServer();
        var service = new LauncherUpdateService();
        var plan = await DownloadAsync(service, server, Manifest(server));
        // Redirects the install to a temp app folder, so the test host's own files stay untouched.
        plan.AppDir = Path.Combine(_root, "app");
        Write(plan.AppDir, Exe, "old exe");
        // An exited pid lets the updater go ahead without waiting.
        plan.LauncherPid = FinishedPid();

        Assert.True(service.StartUpdater(plan));

        // The updater is a separate process, so this polls up to 300 x 100 ms, about 30 seconds,
        // for its result.
        for (var i = 0; i < 300 && service.ReadLastResult() is null; i++) await Task.Delay(100);
        Assert.True(service.ReadLastResult()?.Success);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(plan.AppDir, Exe)));
        Assert.Equal("new a", File.ReadAllText(Path.Combine(plan.AppDir, "data", "a.txt")));
    }

    [Fact]
    public void CleanupRemovesOnlyStagingOlderThanADay()
    {
        var old = Path.Combine(_dataDir, "staging", "1.9.0");
        var recent = Path.Combine(_dataDir, "staging", "2.0.0");
        Directory.CreateDirectory(old);
        Directory.CreateDirectory(recent);
        // Two days old is past the one-day cutoff; 20 hours is not.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        Directory.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddHours(-20));

        new LauncherUpdateService().CleanupLeftovers();

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(recent));
    }

    [Fact]
    public void LauncherLogRotatesPast512KiB()
    {
        Environment.SetEnvironmentVariable("VMU_LAUNCHER_LOGDIR", _root);
        // One byte over 512 KiB triggers rotation on the next write.
        File.WriteAllText(Path.Combine(_root, "launcher.log"), new string('x', 512 * 1024 + 1));

        LauncherLog.Write("nueva ejecucion");

        // The full old file moves to launcher.log.old, and the new log holds only the fresh line.
        Assert.Equal(512 * 1024 + 1, new FileInfo(Path.Combine(_root, "launcher.log.old")).Length);
        Assert.EndsWith("nueva ejecucion" + Environment.NewLine, File.ReadAllText(Path.Combine(_root, "launcher.log")));
        Assert.True(new FileInfo(Path.Combine(_root, "launcher.log")).Length < 100);
    }
}
