/*
 * Checks for and prepares a launcher self-update from the console. Main logs the version and pid,
 * cleans leftovers and reports the last update result. It then reads two URLs from a JSON config
 * beside the exe and resolves the update address from them. If preparation reports Ready with a
 * plan and the updater starts, Main returns so its process can exit. Say sends every message to
 * both the console and the log, and progress reports are printed through it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldeTix.OpenMU.ClientLauncher;

internal static class Program
{
    private static async Task Main()
    {
        Say($"=== Launcher {LauncherUpdateService.CurrentVersion} (pid {Environment.ProcessId}) ===");
        var updates = new LauncherUpdateService();
        updates.CleanupLeftovers();
        var last = updates.ReadLastResult();
        if (last is not null)
            Say(last.Success ? $"Ultima actualizacion: {last.Version} instalada." : $"Ultima actualizacion: {last.Version} fallida ({last.Error}).");

        var config = ReadConfig();
        var url = LauncherUpdateService.ResolveUpdateUrl(config.LauncherUpdateUrl, config.PatchBaseUrl);
        if (url is null)
        {
            Say("Actualizaciones del launcher desactivadas.");
            return;
        }

        var outcome = await updates.CheckAndPrepareAsync(url, new PrintProgress(), CancellationToken.None);
        Say($"Actualizacion del launcher: {outcome.Kind} ({outcome.Message}).");
        // The Updater waits for this process to exit before it replaces any file.
        if (outcome is { Kind: LauncherUpdateKind.Ready, Plan: not null } && updates.StartUpdater(outcome.Plan))
            Say($"Se cierra el launcher para instalar la version {outcome.NewVersion}.");
    }

    // launcher.config.json junto al exe; si falta, las dos URL quedan vacias.
    private static LauncherConfig ReadConfig()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
        // A missing file or a JSON null gives an empty config, while malformed JSON throws.
        return File.Exists(path) ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path)) ?? new() : new();
    }

    private static void Say(string text)
    {
        Console.WriteLine(text);
        LauncherLog.Write(text);
    }

    private sealed class PrintProgress : IProgress<PatchProgress>
    {
        /// <summary>
        /// Counts show only when Total is positive: 3 of 10 prints "Text 3/10", and 0 of 0 prints
        /// just the text.
        /// </summary>
        public void Report(PatchProgress value) =>
            Say(value.Total > 0 ? $"{value.Text} {value.Current}/{value.Total}" : value.Text);
    }

    private sealed class LauncherConfig
    {
        [JsonPropertyName("patchBaseUrl")] public string? PatchBaseUrl { get; set; }
        [JsonPropertyName("launcherUpdateUrl")] public string? LauncherUpdateUrl { get; set; }
    }
}
