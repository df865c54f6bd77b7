/*
 * Applies a staged launcher update described by a JSON plan file passed as --plan. It checks every
 * staged file's size and hash, waits for the launcher process to exit and relaunches itself
 * elevated through UAC if the app folder is not writable. Each file is backed up and then replaced
 * through a temporary side file, with the launcher exe last, and listed paths are deleted. The
 * installed hashes are then checked again. Each change is recorded in a journal, so any failure
 * restores the backups in reverse order. A result file and the log report the outcome, and the
 * launcher is always restarted once writing has begun.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvaRio.LauncherUpdate;

namespace ZalvaRio.Updater;

internal static class Program
{
    /// <summary>
    /// Empty until the plan is read, and Log writes nothing while it is empty.
    /// </summary>
    private static string logPath = string.Empty;
    /// <summary>
    /// Both can be overridden by command-line arguments. WithRetries uses them for every file
    /// operation.
    /// </summary>
    private static int retries = 20;
    private static int delayMs = 500;

    private static int Main(string[] args)
    {
        string? planPath = null;
        var elevated = false;
        var waitSeconds = 60;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--plan" when i + 1 < args.Length: planPath = args[++i]; break;
                case "--elevated": elevated = true; break;
                case "--retries" when i + 1 < args.Length: retries = int.Parse(args[++i]); break;
                case "--delay-ms" when i + 1 < args.Length: delayMs = int.Parse(args[++i]); break;
                case "--wait-seconds" when i + 1 < args.Length: waitSeconds = int.Parse(args[++i]); break;
            }
        }

        UpdatePlan plan;
        try
        {
            // Exit code 2 means the plan is missing or invalid. Code 1 means a failure after the
            // plan was accepted. Code 0 means success, or that work was handed to the elevated
            // copy.
            if (planPath is null || !File.Exists(planPath)) return 2;
            plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(planPath))
                ?? throw new InvalidDataException("plan vacio");
            // Set before ValidatePlan so validation errors reach the plan's log. If
            // deserialization fails, nothing is logged because no log path is known yet.
            logPath = plan.LogPath;
            ValidatePlan(plan);
        }
        catch (Exception ex)
        {
            Log($"Plan invalido: {ex.Message}");
            return 2;
        }

        Log($"=== Updater {plan.FromVersion} -> {plan.ToVersion} (elevado: {elevated}) ===");
        var launcherExe = UpdatePaths.Resolve(plan.AppDir, plan.Exe);

        // Nothing has been written yet, so a timeout leaves the installation exactly as it was.
        if (!WaitForExit(plan.LauncherPid, waitSeconds))
        {
            Log("El launcher no se cerro a tiempo; se cancela la actualizacion (no se toco nada).");
            WriteResult(plan, false, "El launcher no se cerro");
            return 1;
        }

        if (!CanWrite(plan.AppDir))
        {
            if (!elevated)
            {
                Log("La carpeta del launcher requiere permisos de administrador; se reinicia con elevacion (UAC).");
                try
                {
                    // The elevated copy receives only --plan and --elevated, so its retries, delay
                    // and wait time fall back to the defaults. This process then exits with 0.
                    var psi = new ProcessStartInfo(Environment.ProcessPath!)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = AppContext.BaseDirectory,
                        ArgumentList = { "--plan", planPath!, "--elevated" }
                    };
                    Process.Start(psi);
                    return 0;
                }
                catch (Exception ex)
                {
                    Log($"Elevacion cancelada/fallida: {ex.Message}");
                    WriteResult(plan, false, "Sin permisos de escritura");
                    Relaunch(plan, launcherExe, elevated);
                    return 1;
                }
            }

            Log("Sin permisos de escritura ni con elevacion.");
            WriteResult(plan, false, "Sin permisos de escritura");
            Relaunch(plan, launcherExe, elevated);
            return 1;
        }

        // Entries are added in the order files are touched. Backup is null for a file that did not
        // exist before, which tells Rollback to delete it rather than restore it.
        var journal = new List<(string Target, string? Backup)>();
        try
        {
            Apply(plan, journal);
            Validate(plan);
            Log("Actualizacion aplicada y validada.");
            WriteResult(plan, true, null);
            Relaunch(plan, launcherExe, elevated);
            // Cleanup runs only after success. After a failure, the staging and backup folders
            // remain for inspection.
            TryDelete(plan.StagingDir);
            PruneBackups(Path.GetDirectoryName(plan.BackupDir)!, keep: 3);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"ERROR: {ex.GetType().Name}: {ex.Message}. Restaurando la copia de seguridad...");
            var restored = Rollback(journal);
            Log(restored ? "Restauracion completa." : $"ATENCION: la restauracion tuvo errores; revisar a mano la carpeta de backup: {plan.BackupDir}");
            WriteResult(plan, false, ex.Message);
            Relaunch(plan, launcherExe, elevated);
            return 1;
        }
    }

    private static void ValidatePlan(UpdatePlan plan)
    {
        if (!Directory.Exists(plan.AppDir) || !Directory.Exists(plan.StagingDir) || plan.Files.Count == 0)
            throw new InvalidDataException("Carpetas o lista de archivos invalidas");

        var filesRoot = Path.Combine(plan.StagingDir, "files");
        foreach (var f in plan.Files)
        {
            if (!UpdatePaths.IsSafeRelativePath(f.Path) || UpdatePaths.IsProtected(f.Path))
                throw new InvalidDataException($"Archivo no permitido: {f.Path}");
            var src = UpdatePaths.Resolve(filesRoot, f.Path);
            // Every staged file must match its declared size and hash before anything in the app
            // folder changes. Because of the || short-circuit, a size mismatch skips the hashing.
            if (!File.Exists(src) || new FileInfo(src).Length != f.Size || !Sha256Of(src).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"El archivo preparado no coincide con su SHA-256: {f.Path}");
        }

        foreach (var rel in plan.Remove)
        {
            if (!UpdatePaths.IsSafeRelativePath(rel) || UpdatePaths.IsProtected(rel))
                throw new InvalidDataException($"Ruta a eliminar no permitida: {rel}");
        }

        // This guarantees that Apply rewrites the launcher exe, and Main relaunches that path.
        if (!plan.Files.Any(f => string.Equals(f.Path, plan.Exe, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("El exe no esta en el plan");
    }

    /// <summary>Espera a que el PID del launcher termine. true si terminó (o ya no existe).</summary>
    private static bool WaitForExit(int pid, int seconds)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // already exited. The 600 ms pause that follows happens in both cases.
            using var p = Process.GetProcessById(pid);
            if (!p.WaitForExit(TimeSpan.FromSeconds(seconds))) return false;
        }
        catch (ArgumentException)
        {
            // El proceso ya no existe: se cerró a tiempo.
        }
        Thread.Sleep(600);
        return true;
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            // The probe name carries six hex characters from a new GUID. Only access or IO errors
            // mean "not writable"; other exceptions propagate.
            var probe = Path.Combine(dir, ".vmu-write-test-" + Guid.NewGuid().ToString("N")[..6]);
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private static void Apply(UpdatePlan plan, List<(string Target, string? Backup)> journal)
    {
        var filesRoot = Path.Combine(plan.StagingDir, "files");
        Directory.CreateDirectory(plan.BackupDir);

        // El exe del launcher va el último: si un paso anterior falla el launcher viejo arranca.
        foreach (var f in plan.Files.OrderBy(f => string.Equals(f.Path, plan.Exe, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                                     .ThenBy(f => f.Path, StringComparer.Ordinal))
        {
            var target = UpdatePaths.Resolve(plan.AppDir, f.Path);
            var source = UpdatePaths.Resolve(filesRoot, f.Path);
            string? backup = null;

            if (File.Exists(target))
            {
                backup = UpdatePaths.Resolve(plan.BackupDir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                WithRetries($"backup {f.Path}", () => File.Copy(target, backup, overwrite: true));
            }

            // The entry is added before copying, so a step that fails partway through is still
            // rolled back.
            journal.Add((target, backup));

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The new content is copied beside the target and then renamed over it, so the target
            // holds either the old content or the complete new content. A leftover side file is
            // removed by Rollback.
            var tmp = target + ".vmu-new";
            WithRetries($"copiar {f.Path}", () =>
            {
                File.Copy(source, tmp, overwrite: true);
                File.Move(tmp, target, overwrite: true);
            });
            Log($"  OK {f.Path}");
        }

        // Removals run after all copies. Paths already absent are skipped and get no journal
        // entry.
        foreach (var rel in plan.Remove)
        {
            var target = UpdatePaths.Resolve(plan.AppDir, rel);
            if (!File.Exists(target)) continue;
            var backup = UpdatePaths.Resolve(plan.BackupDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            WithRetries($"backup {rel}", () => File.Copy(target, backup, overwrite: true));
            journal.Add((target, backup));
            WithRetries($"eliminar {rel}", () => File.Delete(target));
            Log($"  eliminado {rel}");
        }
    }

    private static void Validate(UpdatePlan plan)
    {
        // Any mismatch throws into Main's catch, which rolls back every journaled change.
        foreach (var f in plan.Files)
        {
            var target = UpdatePaths.Resolve(plan.AppDir, f.Path);
            if (!File.Exists(target) || !Sha256Of(target).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Validacion final fallida: {f.Path}");
        }
    }

    /// <summary>Restaura la copia previa de cada archivo SOLO si todavía no está la versión buena
    /// (un fallo a medias puede dejar algunos archivos nuevos escritos).</summary>
    private static bool Rollback(List<(string Target, string? Backup)> journal)
    {
        var allOk = true;
        // Runs in reverse order of application. A failing entry sets allOk to false, and the loop
        // still carries on with the remaining entries.
        for (var i = journal.Count - 1; i >= 0; i--)
        {
            var (target, backup) = journal[i];
            try
            {
                // A target identical to its backup was never overwritten, e.g. after a failure
                // before the move, so it is left alone and only its side file is removed.
                if (backup is not null && File.Exists(target) && File.Exists(backup) &&
                    new FileInfo(target).Length == new FileInfo(backup).Length &&
                    Sha256Of(target) == Sha256Of(backup))
                {
                    if (File.Exists(target + ".vmu-new")) File.Delete(target + ".vmu-new");
                    continue;
                }

                WithRetries($"restaurar {Path.GetFileName(target)}", () =>
                {
                    if (backup is not null) File.Copy(backup, target, overwrite: true);
                    else if (File.Exists(target)) File.Delete(target); // nació en este update
                    // Nunca dejar un .vmu-new a la vista durante una restauración.
                    if (File.Exists(target + ".vmu-new")) File.Delete(target + ".vmu-new");
                });
            }
            catch (Exception ex)
            {
                allOk = false;
                Log($"  No se pudo restaurar {target}: {ex.Message}");
            }
        }
        return allOk;
    }

    private static void WithRetries(string what, Action action)
    {
        // With the defaults (20 tries, 500 ms), a file that stays locked is tried 20 times with 19
        // sleeps, about 9.5 s in total, before the wrapped IOException is thrown. Any other
        // exception type is thrown immediately.
        for (var attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= retries)
                    throw new IOException($"{what}: {ex.Message} (tras {attempt} intentos)", ex);
                // Logs only on attempts 1, 5, 10 and 15, which keeps a long wait from flooding the
                // log.
                if (attempt == 1 || attempt % 5 == 0)
                    Log($"  archivo ocupado ({what}), reintento {attempt}/{retries}: {ex.Message}");
                Thread.Sleep(delayMs);
            }
        }
    }

    private static void Relaunch(UpdatePlan plan, string exePath, bool elevated)
    {
        try
        {
            // All failures here are only logged, so callers always reach their own return
            // statement.
            if (!File.Exists(exePath))
            {
                Log($"No se encontro el launcher para reabrirlo: {exePath}");
                return;
            }

            ProcessStartInfo psi;
            if (!elevated)
            {
                psi = new ProcessStartInfo(exePath) { WorkingDirectory = plan.AppDir, UseShellExecute = true };
            }
            else
            {
                // El padre es elevado: el explorador reabre el launcher con el token normal.
                psi = new ProcessStartInfo("explorer.exe", $"\"{exePath}\"") { UseShellExecute = true };
            }
            Process.Start(psi);
            Log($"Launcher reabierto: {exePath}");
        }
        catch (Exception ex)
        {
            Log($"No se pudo reabrir el launcher: {ex.Message}");
        }
    }

    private static void WriteResult(UpdatePlan plan, bool success, string? error)
    {
        try
        {
            var result = new UpdateResult
            {
                Version = plan.ToVersion,
                Success = success,
                Time = DateTime.UtcNow.ToString("o"),
                Error = error
            };
            Directory.CreateDirectory(Path.GetDirectoryName(plan.ResultPath)!);
            File.WriteAllText(plan.ResultPath, JsonSerializer.Serialize(result));
        }
        catch (Exception ex)
        {
            Log($"No se pudo escribir el resultado: {ex.Message}");
        }
    }

    private static void PruneBackups(string backupRoot, int keep)
    {
        try
        {
            // Deletes every subfolder of the backup root except the three most recently created.
            // Errors stop the pruning without affecting the result.
            var dirs = new DirectoryInfo(backupRoot).GetDirectories()
                .OrderByDescending(d => d.CreationTimeUtc)
                .Skip(keep);
            foreach (var d in dirs) d.Delete(recursive: true);
        }
        catch { /* la poda no es crítica */ }
    }

    private static void TryDelete(string dir)
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces lowercase hex, which is compared without regard to case against the plan's
        // hashes.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void Log(string message)
    {
        try
        {
            if (string.IsNullOrEmpty(logPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            // The file is opened, appended to and closed on every call. FileShare.ReadWrite lets
            // other processes read or write the log meanwhile, and the encoding writes no
            // byte-order mark.
            using var fs = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false));
            sw.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [updater] {message}");
        }
        catch { /* el log nunca rompe la actualización */ }
    }
}
