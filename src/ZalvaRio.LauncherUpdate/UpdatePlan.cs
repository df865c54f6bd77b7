/*
 * Defines the JSON shapes exchanged between the launcher and the updater, plus helpers that keep
 * relative paths inside a given folder. UpdateFileEntry describes one file by its forward-slash
 * relative path, byte size and hex SHA-256. Both LauncherVersionInfo and UpdatePlan carry a list
 * of such entries and a list of paths to remove. The updater reads an UpdatePlan, applies it and
 * writes an UpdateResult. Every plan path goes through UpdatePaths before any file is touched.
 */
using System.Text.Json.Serialization;

namespace ZalvaRio.LauncherUpdate;

public class UpdateFileEntry
{
    /// <summary>
    /// Path uses '/' separators and must pass UpdatePaths.IsSafeRelativePath. Sha256 is compared
    /// without regard to case against a lowercase hex digest.
    /// </summary>
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string? Url { get; set; }
}

public class LauncherVersionInfo
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("exe")] public string Exe { get; set; } = "ZalvaRio-Online-Launcher.exe";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("publishedAt")] public string? PublishedAt { get; set; }
    [JsonPropertyName("files")] public List<UpdateFileEntry> Files { get; set; } = new();
    [JsonPropertyName("remove")] public List<string> Remove { get; set; } = new();
}

/// <summary>
/// LauncherPid is the process the updater waits on before writing anything. StagingDir holds the
/// new files under a "files" subfolder. The parent folder of BackupDir holds sibling backup
/// folders, which are pruned after a successful run.
/// </summary>
public class UpdatePlan
{
    [JsonPropertyName("fromVersion")] public string FromVersion { get; set; } = string.Empty;
    [JsonPropertyName("toVersion")] public string ToVersion { get; set; } = string.Empty;
    [JsonPropertyName("launcherPid")] public int LauncherPid { get; set; }
    [JsonPropertyName("appDir")] public string AppDir { get; set; } = string.Empty;
    [JsonPropertyName("exe")] public string Exe { get; set; } = string.Empty;
    [JsonPropertyName("stagingDir")] public string StagingDir { get; set; } = string.Empty;
    [JsonPropertyName("backupDir")] public string BackupDir { get; set; } = string.Empty;
    [JsonPropertyName("logPath")] public string LogPath { get; set; } = string.Empty;
    [JsonPropertyName("resultPath")] public string ResultPath { get; set; } = string.Empty;
    [JsonPropertyName("files")] public List<UpdateFileEntry> Files { get; set; } = new();
    [JsonPropertyName("remove")] public List<string> Remove { get; set; } = new();
}

public class UpdateResult
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// Written as a UTC round-trip ("o") timestamp. Error stays null when Success is true.
    /// </summary>
    [JsonPropertyName("time")] public string Time { get; set; } = string.Empty;
}

public static class UpdatePaths
{
    /// <summary>Ruta relativa con '/' y sin componentes peligrosos.</summary>
    public static bool IsSafeRelativePath(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return false;
        if (rel.Length > 240) return false;
        // Backslashes, colons and a leading slash are all refused, so drive letters, rooted paths
        // and Windows separators cannot get through.
        if (rel.Contains('\\') || rel.Contains(':') || rel.StartsWith('/')) return false;
        if (rel.Contains('\0')) return false;
        foreach (var part in rel.Split('/'))
        {
            // An empty part catches inputs like "a//b" or a trailing '/', and "x/../y" fails on
            // its ".." part.
            if (part.Length == 0 || part == "." || part == "..") return false;
            // Nombres que Windows trunca o rechaza en silencio.
            if (part.EndsWith('.') || part.EndsWith(' ')) return false;
        }
        return true;
    }

    /// <summary>Rutas que nunca se sustituyen ni se eliminan.</summary>
    public static bool IsProtected(string rel)
    {
        // Every path component is tested, so "data/launcher.config.json" is protected. Because
        // this is a prefix match, a name like "launcher.configX" is protected too.
        foreach (var part in rel.Split('/'))
        {
            if (part.StartsWith("launcher.config", StringComparison.OrdinalIgnoreCase)) return true;
            if (part.EndsWith(".WebView2", StringComparison.OrdinalIgnoreCase)) return true;
            if (part.EndsWith(".patchtmp", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Ruta absoluta y confinada dentro de <paramref name="root"/>.</summary>
    public static string Resolve(string root, string rel)
    {
        if (!IsSafeRelativePath(rel)) throw new InvalidOperationException($"Ruta no permitida: '{rel}'");
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // A trailing separator is added to the root, so a root of "C:\app" does not accept
        // "C:\app2\x". The comparison ignores case, matching Windows paths.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Ruta fuera de la carpeta del launcher: '{rel}'");
        return full;
    }
}
