/*
 * Shared test helpers that build throwaway folders, manifest entries and files, and start child
 * processes. Entry takes Size and Sha256 from the UTF-8 bytes of the content, so a file written by
 * Write with the same text matches its entry. Snapshot keys paths with forward slashes, so tests
 * compare trees the same way on every OS.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using ZalvaRio.LauncherUpdate;

namespace ZalvaRio.Launcher.Tests;

internal static class Helpers
{
    /// <summary>The launcher's exe as manifests and plans name it.</summary>
    public const string Exe = "ZalvaRio-Online-Launcher.exe";

    public static string TempDir()
    {
        // Eight hex characters of a fresh GUID keep test folders apart; the caller must delete the
        // folder when done.
        var dir = Path.Combine(Path.GetTempPath(), "zr-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The hash is lowercase hex of the UTF-8 bytes; for example, "new a" gives Size 5.
    /// </summary>
    public static UpdateFileEntry Entry(string path, string content) => new()
    {
        Path = path,
        Size = Encoding.UTF8.GetByteCount(content),
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)))
    };

    public static void Write(string root, string rel, string content)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>Relative path to content of every file under <paramref name="root"/>.</summary>
    public static Dictionary<string, string> Snapshot(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(root, f).Replace('\\', '/'), File.ReadAllText);

    /// <summary>The pid of a process that has already exited.</summary>
    public static int FinishedPid()
    {
        // Redirecting output keeps the version text off the test console. After WaitForExit the Id
        // names a process that is gone, though the OS may reuse it.
        using var p = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        p.WaitForExit();
        return p.Id;
    }

    public static (int ExitCode, string Output) Run(string exe, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}
