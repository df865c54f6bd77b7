/*
 * Checks a signed remote manifest for a newer launcher, downloads and verifies its files into a
 * per-version staging folder, and hands installation to a separate Updater process started from a
 * temporary copy. The expected order is ResolveUpdateUrl to get a URL, then CheckAndPrepareAsync,
 * then StartUpdater with the plan from a Ready outcome. The plan gives the Updater the same
 * LogPath and ResultPath this class uses, and ReadLastResult reads that result file back so a
 * recently failed version is not retried. CleanupLeftovers removes aged temporary Updater copies
 * and staging folders.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvaRio.LauncherUpdate;

namespace TaldeTix.OpenMU.ClientLauncher;

// Actualizacion del launcher. El launcher (y su Updater) son de solo lectura:
// la version NUEVA se descarga a un staging y la instala el Updater tras salir.
public sealed record LauncherUpdateOutcome(LauncherUpdateKind Kind, string? NewVersion, bool Mandatory, UpdatePlan? Plan, string Message);

/// <summary>
/// Holds only the launcher folder and data folder, both fixed at construction, so one instance can
/// run checks and cleanup in any order.
/// </summary>
public sealed class LauncherUpdateService
{
    // Clave publica del firmante del launcher (la privada NUNCA va en el repo).
    // Debe coincidir con la que se siembra en el seed de la base de datos.
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0XdfXhssHeyrQTez0Hwn+DYKQktawLQCEUFw5WDW6kdMzt0yh6WE3lZJBtsC42cEckUPGkWr+qdTx5Qkz15FIA==";

    // Variable de entorno para pruebas: forzar la URL o desactivar ("off").
    public const string UrlEnvironmentVariable = "VMU_LAUNCHER_UPDATE_URL";
    // Carpeta de datos alternativa (pruebas): evita tocar el estado real.
    public const string DataDirEnvironmentVariable = "VMU_LAUNCHER_UPDATE_DATADIR";

    /// <summary>
    /// Application folder without its trailing separator; it becomes AppDir in the plan and the
    /// parent of the Updater subfolder.
    /// </summary>
    private readonly string _launcherDir;
    /// <summary>
    /// Root for the log, last-result.json, staging and backup folders; setting the data-dir
    /// variable redirects all of them together.
    /// </summary>
    private readonly string _dataDir;

    public LauncherUpdateService()
    {
        _launcherDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var dataDir = Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
        _dataDir = !string.IsNullOrWhiteSpace(dataDir)
            ? dataDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaRio", "launcher-update");
    }

    public static Version CurrentVersion
    {
        get
        {
            // A missing Build (-1) is raised to 0, so an assembly version of 1.2 reads as 1.2.0;
            // Revision is dropped.
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public string LogPath => Path.Combine(_dataDir, "launcher-update.log");
    public string ResultPath => Path.Combine(_dataDir, "last-result.json");

    // Variable de entorno > configurada > por defecto derivada de patchBaseUrl > desactivada.
    public static string? ResolveUpdateUrl(string? configuredUrl, string? patchBaseUrl)
    {
        // The variable is read first and is only replaced when blank, so setting it to "off"
        // disables updates even when a configured or patch URL exists.
        var url = Environment.GetEnvironmentVariable(UrlEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(url)) url = configuredUrl;
        // The fallback trims trailing slashes from the patch base and appends
        // "/launcher/launcher-version.json", so a base with or without a final slash gives the
        // same URL.
        if (string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(patchBaseUrl))
            url = patchBaseUrl.TrimEnd('/') + "/launcher/launcher-version.json";
        // The "off" test runs after all fallbacks, so "off" from the variable or the configuration
        // both return null.
        if (string.IsNullOrWhiteSpace(url) || url.Trim().Equals("off", StringComparison.OrdinalIgnoreCase))
            return null;
        // Relative URLs and schemes other than http or https yield null, which callers treat the
        // same as disabled.
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.ToString() : null;
    }

    public UpdateResult? ReadLastResult()
    {
        try
        {
            // A missing file, an unreadable file, invalid JSON or a JSON null all give null, which
            // CheckAndPrepareAsync treats as no earlier failure.
            return File.Exists(ResultPath)
                ? JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(ResultPath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    // Limpieza de restos: copias del Updater y staging antiguo.
    public void CleanupLeftovers()
    {
        // One try covers both loops, so the first folder that cannot be deleted ends the cleanup
        // for this run and only a log line is written.
        try
        {
            // Restos del Updater de la sesion anterior (si sigue bloqueado, se reintentara).
            foreach (var dir in Directory.EnumerateDirectories(Path.GetTempPath(), "ZalvaRio-Updater-*"))
            {
                // The 12-hour margin keeps a copy that a still-running Updater may be using.
                if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddHours(-12))
                {
                    Directory.Delete(dir, true);
                }
            }
            // Staging: mantener el resultado mas reciente por si el Updater lo quisiera mirar.
            var stagingRoot = Path.Combine(_dataDir, "staging");
            if (Directory.Exists(stagingRoot))
            {
                foreach (var dir in Directory.EnumerateDirectories(stagingRoot))
                {
                    // A staging folder untouched for a day is deleted; a newer one, including one
                    // left by a failed download, is kept until then or until DownloadAsync
                    // replaces it for the same version.
                    if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1))
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log("Limpieza: " + ex.Message);
        }
    }

    // Consulta el manifiesto remoto y, si hay version nueva, la descarga al staging.
    // Nunca lanza: los fallos devuelven Kind=Unavailable/Failed y se registran.
    public async Task<LauncherUpdateOutcome> CheckAndPrepareAsync(string updateUrl, IProgress<PatchProgress> progress, CancellationToken cancellationToken)
    {
        // Kept outside the try so the catch can tell a failure after a newer version was
        // identified from a failure before parsing.
        LauncherVersionInfo? info = null;
        try
        {
            var jsonUri = new Uri(updateUrl);
            Log($"Consultando {jsonUri} (version local {CurrentVersion}).");
            // JSON y .sig por la MISMA ruta HTTP: no depende de process-by-url ni de
            // que el servidor acepte una ruta .../launcher/<v>/<archivo>.
            byte[] jsonBytes;
            byte[] signature;
            using (var http = CreateHttpClient(TimeSpan.FromSeconds(6)))
            {
                jsonBytes = await http.GetByteArrayAsync(jsonUri, cancellationToken).ConfigureAwait(false);
                // Responses over 1 MiB are refused before signature checking or parsing.
                if (jsonBytes.Length > 1024 * 1024) throw new InvalidDataException("launcher-version.json demasiado grande.");
                // The signature is fetched as Base64 text from the manifest URL with ".sig"
                // appended; invalid Base64 throws and ends as Unavailable.
                var sigText = await http.GetStringAsync(new Uri(jsonUri + ".sig"), cancellationToken).ConfigureAwait(false);
                signature = Convert.FromBase64String(sigText.Trim());
            }
            // The raw downloaded bytes are verified before deserializing, so no field of an
            // unsigned manifest is ever read.
            if (!VerifySignature(jsonBytes, signature))
            {
                Log("RECHAZADO: la firma de launcher-version.json no es valida. Se ignora la actualizacion.");
                return new LauncherUpdateOutcome(LauncherUpdateKind.Unavailable, null, false, null, "Firma invalida");
            }
            info = JsonSerializer.Deserialize<LauncherVersionInfo>(jsonBytes) ?? throw new InvalidDataException("launcher-version.json vacio.");
            if (!Version.TryParse(info.Version, out var remote))
                throw new InvalidDataException("Version invalida: '" + info.Version + "'.");
            // Version comparison counts missing parts as lower: a remote "1.2" has Build -1 and so
            // is not newer than a local 1.2.0.
            if (remote <= CurrentVersion)
            {
                Log($"Launcher al dia ({CurrentVersion} >= {remote}).");
                return new LauncherUpdateOutcome(LauncherUpdateKind.UpToDate, info.Version, info.Mandatory, null, "Al dia");
            }
            var last = ReadLastResult();
            // Example: a failure for this same version recorded 4 hours ago returns Failed without
            // downloading; at 7 hours the download is tried again. Mandatory is reported false
            // here.
            if (last is { Success: false } && last.Version == info.Version
                && DateTime.TryParse(last.Time, out var when) && DateTime.UtcNow - when.ToUniversalTime() < TimeSpan.FromHours(6))
            {
                Log($"La version {info.Version} fallo hace menos de 6 h ({last.Error}); no se reintenta todavia.");
                return new LauncherUpdateOutcome(LauncherUpdateKind.Failed, info.Version, false, null, "Actualizacion anterior fallida");
            }
            Log($"Nueva version {remote} disponible (obligatoria: {info.Mandatory}). Notas: {info.Notes}");
            progress.Report(new PatchProgress("Actualizando launcher…", 0, 0));
            var plan = await DownloadAsync(jsonUri, info, progress, cancellationToken).ConfigureAwait(false);
            return new LauncherUpdateOutcome(LauncherUpdateKind.Ready, info.Version, info.Mandatory, plan, "Lista para instalar");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log("No se pudo actualizar el launcher: " + ex.GetType().Name + ": " + ex.Message);
            // Cancellation and network, hash or validation errors all land here; Failed keeps the
            // manifest's Mandatory flag only when a newer version had already been identified,
            // otherwise the result is Unavailable.
            return info != null && Version.TryParse(info.Version, out var remote) && remote > CurrentVersion
                ? new LauncherUpdateOutcome(LauncherUpdateKind.Failed, info.Version, info.Mandatory, null, ex.Message)
                : new LauncherUpdateOutcome(LauncherUpdateKind.Unavailable, null, false, null, ex.Message);
        }
    }

    // Copia el Updater a un directorio temporal (libre de la carpeta del launcher)
    // y lo lanza sin esperar. El launcher termina despues para liberar sus archivos.
    public bool StartUpdater(UpdatePlan plan)
    {
        try
        {
            // Only top-level files of the Updater folder are copied below; subfolders are not.
            var source = Path.Combine(_launcherDir, "Updater");
            if (!File.Exists(Path.Combine(source, "ZalvaRio.Updater.exe")))
            {
                Log("Falta Updater\\ZalvaRio.Updater.exe; no se puede actualizar.");
                return false;
            }
            // The 8-hex-character suffix matches the "ZalvaRio-Updater-*" pattern that
            // CleanupLeftovers deletes after 12 h.
            var tempDir = Path.Combine(Path.GetTempPath(), "ZalvaRio-Updater-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tempDir);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(tempDir, Path.GetFileName(file)), true);
            // The plan is written inside the staging folder created by DownloadAsync, so
            // StartUpdater needs a plan from that method.
            var planPath = Path.Combine(plan.StagingDir, "update-plan.json");
            File.WriteAllText(planPath, JsonSerializer.Serialize(plan, JsonOptions));
            // The process is started without waiting; true means it started, not that the update
            // succeeded.
            Process.Start(new ProcessStartInfo(Path.Combine(tempDir, "ZalvaRio.Updater.exe"))
            {
                WorkingDirectory = tempDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--plan", planPath }
            });
            Log("Updater iniciado (plan " + planPath + ").");
            return true;
        }
        catch (Exception ex)
        {
            Log("No se pudo iniciar el updater: " + ex.Message);
            return false;
        }
    }

    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        // Each call creates its own client with its own timeout: 6 seconds for the manifest and
        // signature, 10 minutes for each file download.
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalvaRio-Launcher/" + CurrentVersion);
        // no-cache asks intermediaries not to serve a stale manifest.
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return client;
    }

    private static bool VerifySignature(byte[] data, byte[] signature)
    {
        try
        {
            // Any failure, whether key import or a malformed signature, returns false, so
            // CheckAndPrepareAsync reports Unavailable with "Firma invalida" rather than throwing.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    private async Task<UpdatePlan> DownloadAsync(Uri jsonUri, LauncherVersionInfo info, IProgress<PatchProgress> progress, CancellationToken cancellationToken)
    {
        // The file list must hold 1 to 500 entries, and Exe must be a safe relative path that
        // appears in it, compared case-insensitively.
        if (info.Files.Count == 0 || info.Files.Count > 500) throw new InvalidDataException("Lista de archivos invalida.");
        if (!UpdatePaths.IsSafeRelativePath(info.Exe) || !info.Files.Any(f => string.Equals(f.Path, info.Exe, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("El ejecutable del launcher no figura en la lista de archivos.");
        var stagingDir = Path.Combine(_dataDir, "staging", info.Version);
        // A staging folder for the same version, for example from an interrupted attempt, is
        // removed so no stale file survives into the new plan.
        if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
        var filesDir = Path.Combine(stagingDir, "files");
        Directory.CreateDirectory(filesDir);
        // Resolved against the manifest's folder: a manifest under /launcher/ with version 2.1.0
        // gives /launcher/2.1.0/, and an entry "bin/a.dll" without its own Url is fetched from
        // /launcher/2.1.0/bin/a.dll.
        var baseUri = new Uri(jsonUri, "./" + info.Version + "/");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var http = CreateHttpClient(TimeSpan.FromMinutes(10));
        for (var i = 0; i < info.Files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = info.Files[i];
            // The case-insensitive set rejects duplicates such as "App.dll" and "app.dll", which
            // would overwrite each other on Windows.
            if (!UpdatePaths.IsSafeRelativePath(entry.Path) || UpdatePaths.IsProtected(entry.Path) || !seen.Add(entry.Path))
                throw new InvalidDataException("Archivo no permitido en la lista: '" + entry.Path + "'.");
            // The hash must be 64 characters, the length of hex SHA-256, and the size at most 200
            // MiB.
            if (entry.Sha256.Length != 64 || entry.Size < 0 || entry.Size > 200L * 1024 * 1024)
                throw new InvalidDataException("Datos invalidos para '" + entry.Path + "'.");
            var url = string.IsNullOrEmpty(entry.Url) ? new Uri(baseUri, entry.Path) : new Uri(entry.Url, UriKind.Absolute);
            // An explicit Url must share the manifest's scheme and authority, meaning host and
            // port.
            if (!string.Equals(url.Scheme, jsonUri.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(url.Authority, jsonUri.Authority, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("La URL de '" + entry.Path + "' no esta en el servidor de parches.");
            progress.Report(new PatchProgress("Actualizando launcher…", i + 1, info.Files.Count));
            var target = UpdatePaths.Resolve(filesDir, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var net = await http.GetStreamAsync(url, cancellationToken).ConfigureAwait(false))
            using (var file = File.Create(target))
                await net.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            // Size and hash are checked on the written file; any mismatch throws and the whole
            // download fails, leaving the partial staging folder for cleanup.
            var length = new FileInfo(target).Length;
            string hash;
            using (var file = File.OpenRead(target))
                hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false));
            if (length != entry.Size || !string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Verificacion SHA-256/tamano fallida para '" + entry.Path + "'.");
        }
        // Remove paths are checked only after every file has downloaded, with the same safety and
        // protection rules.
        foreach (var remove in info.Remove)
            if (!UpdatePaths.IsSafeRelativePath(remove) || UpdatePaths.IsProtected(remove))
                throw new InvalidDataException("Ruta a eliminar no permitida: '" + remove + "'.");
        Log($"Descarga verificada: {info.Files.Count} archivo(s) en {filesDir}");
        // The local-time stamp makes each backup folder unique, named as current version, "-to-",
        // new version, then yyyyMMdd-HHmmss.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return new UpdatePlan
        {
            FromVersion = CurrentVersion.ToString(),
            ToVersion = info.Version,
            LauncherPid = Environment.ProcessId,
            AppDir = _launcherDir,
            Exe = info.Exe,
            StagingDir = stagingDir,
            BackupDir = Path.Combine(_dataDir, "backup", $"{CurrentVersion}-to-{info.Version}-{stamp}"),
            LogPath = LogPath,
            ResultPath = ResultPath,
            Files = info.Files,
            Remove = info.Remove
        };
    }

    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            var path = LogPath;
            // Past 512 KiB the log is moved to ".old", replacing any earlier ".old", so at most
            // two generations are kept.
            if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                File.Move(path, path + ".old", true);
            // Shared read and write access lets another process hold the same log open, as the
            // Updater may through the plan's LogPath.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [launcher {CurrentVersion}] {message}");
        }
        catch { }
    }

    /// <summary>
    /// Indented output applies only to the update-plan.json written by StartUpdater.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
