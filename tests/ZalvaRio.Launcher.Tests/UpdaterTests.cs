/*
 * Runs the separately built Updater executable against a temp app, staging and backup tree and
 * checks its exit codes and effects. The constructor builds an app with an old exe, a data file, a
 * file to remove and a protected config. It also stages three new files with matching entries and
 * points the plan's log and result paths into the same root. RunUpdater writes the current plan
 * afresh on each call, so a test can edit _plan between runs. Exit 0 means applied, 1 means failed
 * or cancelled with a result written, and 2 means rejected with no result file.
 */
using System.Text.Json;
using ZalvaRio.LauncherUpdate;
using static ZalvaRio.Launcher.Tests.Helpers;

namespace ZalvaRio.Launcher.Tests;

/// <summary>Runs the built Updater as LauncherUpdateService.StartUpdater does, on temp folders.</summary>
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// The tests expect this in an Updater subfolder of the test output; without it every test
    /// fails at process start.
    /// </summary>
    private static readonly string UpdaterExe = Path.Combine(AppContext.BaseDirectory, "Updater", "ZalvaRio.Updater.exe");

    private readonly string _root = TempDir();
    private readonly UpdatePlan _plan;

    public UpdaterTests()
    {
        var app = Path.Combine(_root, "app");
        Write(app, Exe, "old exe");
        Write(app, "data/a.txt", "old a");
        // old.txt is listed in Remove, while launcher.config.json is protected and must survive.
        Write(app, "old.txt", "to remove");
        Write(app, "launcher.config.json", "{}");
        // FinishedPid gives the updater no running launcher to wait for.
        _plan = new UpdatePlan
        {
            FromVersion = "1.0.0",
            ToVersion = "2.0.0",
            LauncherPid = FinishedPid(),
            AppDir = app,
            Exe = Exe,
            StagingDir = Path.Combine(_root, "staging"),
            BackupDir = Path.Combine(_root, "backup", "1.0.0-to-2.0.0"),
            LogPath = Path.Combine(_root, "launcher-update.log"),
            ResultPath = Path.Combine(_root, "last-result.json"),
            Remove = ["old.txt"]
        };
        Stage(Exe, "new exe");
        Stage("data/a.txt", "new a");
        Stage("data/b.txt", "new b");
    }

    public void Dispose() => Directory.Delete(_root, true);

    private void Stage(string rel, string content)
    {
        // Files go under staging/files, the layout the updater reads, and the entry hashes the
        // same text.
        Write(Path.Combine(_plan.StagingDir, "files"), rel, content);
        _plan.Files.Add(Entry(rel, content));
    }

    private int RunUpdater(params string[] extra)
    {
        var planPath = Path.Combine(_root, "plan.json");
        File.WriteAllText(planPath, JsonSerializer.Serialize(_plan));
        return Run(UpdaterExe, ["--plan", planPath, .. extra]).ExitCode;
    }

    private UpdateResult Result() => JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(_plan.ResultPath))!;

    [Fact]
    public void ValidPlanReplacesRemovesBacksUpAndReportsSuccess()
    {
        Assert.Equal(0, RunUpdater());

        var app = Snapshot(_plan.AppDir);
        Assert.Equal("new exe", app[Exe]);
        Assert.Equal("new a", app["data/a.txt"]);
        Assert.Equal("new b", app["data/b.txt"]);
        Assert.False(app.ContainsKey("old.txt"));
        Assert.Equal("{}", app["launcher.config.json"]);
        // The backup holds the replaced and removed originals with their old content.
        var backup = Snapshot(_plan.BackupDir);
        Assert.Equal("old exe", backup[Exe]);
        Assert.Equal("old a", backup["data/a.txt"]);
        Assert.Equal("to remove", backup["old.txt"]);
        Assert.True(Result().Success);
        Assert.Equal("2.0.0", Result().Version);
        // Staging is deleted after a successful apply.
        Assert.False(Directory.Exists(_plan.StagingDir));
    }

    [Fact]
    public void InvalidPlanIsRejectedBeforeTouchingAnything()
    {
        var before = Snapshot(_plan.AppDir);

        // A wrong hash for data/a.txt must fail validation with exit 2.
        _plan.Files[1].Sha256 = new string('0', 64);
        Assert.Equal(2, RunUpdater());

        _plan.Files[1] = Entry("data/a.txt", "new a");
        // Restores a valid entry, then stages a protected path, which must also be rejected.
        Stage("launcher.config.json", "{\"patchBaseUrl\":\"http://elsewhere\"}");
        Assert.Equal(2, RunUpdater());

        // Rejection comes before any backup or write, so the app tree is unchanged and no result
        // is written.
        Assert.Equal(before, Snapshot(_plan.AppDir));
        Assert.False(File.Exists(_plan.ResultPath));
    }

    [Fact]
    public void LauncherStillRunningCancelsWithoutChanges()
    {
        var before = Snapshot(_plan.AppDir);
        // This test process is alive, so the updater waits one second for it and then gives up.
        _plan.LauncherPid = Environment.ProcessId;

        Assert.Equal(1, RunUpdater("--wait-seconds", "1"));

        Assert.Equal(before, Snapshot(_plan.AppDir));
        Assert.False(Result().Success);
        // No backup folder shows it stopped before touching any file.
        Assert.False(Directory.Exists(_plan.BackupDir));
    }

    [Fact]
    public void FailureWhileApplyingRestoresBackups()
    {
        var before = Snapshot(_plan.AppDir);
        // A folder where a file must go cannot be replaced; data/a.txt is replaced before it.
        Stage("data/c.txt", "new c");
        Directory.CreateDirectory(Path.Combine(_plan.AppDir, "data", "c.txt"));

        // Short retries keep the failing replace quick, and exit 1 follows the rollback.
        Assert.Equal(1, RunUpdater("--retries", "2", "--delay-ms", "10"));

        Assert.Equal(before, Snapshot(_plan.AppDir));
        // The backup copy remains after the rollback.
        Assert.Equal("old a", Snapshot(_plan.BackupDir)["data/a.txt"]);
        Assert.False(Result().Success);
    }
}

/// <summary>
/// Checks the path rules that the downloader and updater both depend on.
/// </summary>
public class UpdatePathsTests
{
    [Fact]
    public void IsSafeRelativePathRejectsEveryEscape()
    {
        Assert.True(UpdatePaths.IsSafeRelativePath("data/sub/file.dll"));
        // The rejected forms are empty or blank paths, parent and empty segments, a trailing
        // slash, rooted paths, backslashes, drive or stream colons, dot segments, a trailing dot
        // or space, NUL, and a 241-character path.
        foreach (var rel in new[] { "", " ", "../x", "a/../../x", "a//b", "a/", "/etc/x", "a\\b", "C:x", "f:stream", "./a", "a/x.", "a/x ", "a\0b", new string('a', 241) })
            Assert.False(UpdatePaths.IsSafeRelativePath(rel), rel);
    }

    [Fact]
    public void IsProtectedChecksEverySegment()
    {
        // Matching ignores case and applies to any segment, such as a WebView2 folder or a
        // .patchtmp file in a subfolder, while a similar name like my.config.json stays
        // unprotected.
        foreach (var rel in new[] { "launcher.config.json", "LAUNCHER.CONFIG.bak", "x.WebView2/cache/f", "sub/a.patchtmp" })
            Assert.True(UpdatePaths.IsProtected(rel), rel);
        foreach (var rel in new[] { Exe, "data/launcher.dll", "my.config.json" })
            Assert.False(UpdatePaths.IsProtected(rel), rel);
    }

    [Fact]
    public void ResolveStaysInsideItsRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "app");
        // A trailing separator on the root is accepted, and the result is a full path under the
        // root.
        Assert.Equal(Path.Combine(root, "data", "a.txt"), UpdatePaths.Resolve(root + Path.DirectorySeparatorChar, "data/a.txt"));
        // ../app2 checks that a sibling whose name starts with the root's name is not treated as
        // inside it.
        Assert.Throws<InvalidOperationException>(() => UpdatePaths.Resolve(root, "../app2/a.txt"));
        Assert.Throws<InvalidOperationException>(() => UpdatePaths.Resolve(root, "/etc/passwd"));
    }
}
