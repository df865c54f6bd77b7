namespace TaldeTix.OpenMU.ClientLauncher;

// Registro por ejecucion del launcher. Cada arranque escribe
// %LocalAppData%\ZalvaRio\launcher.log (rotado a launcher.log.old al superar
// 512 KB). Da un rastro completo para diagnosticar fallos tras la incidencia.
// Configurar VMU_LAUNCHER_LOGDIR cambia la carpeta (uso interno/pruebas).
internal static class LauncherLog
{
    private static readonly object Sync = new();

    public static string Path
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("VMU_LAUNCHER_LOGDIR");
            if (string.IsNullOrWhiteSpace(dir))
                dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaRio");
            return System.IO.Path.Combine(dir, "launcher.log");
        }
    }

    public static void Write(string text)
    {
        try
        {
            // The lock serializes writers within this process only. The path is re-read on every
            // write, so a changed VMU_LAUNCHER_LOGDIR takes effect immediately.
            lock (Sync)
            {
                var path = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // This uses the same 512 KiB rotation, keeping one .old file.
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                    File.Move(path, path + ".old", true);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
