/*
 * Names the outcomes a launcher update check can report back.
 */
namespace TaldeTix.OpenMU.ClientLauncher;

public enum LauncherUpdateKind
{
    UpToDate,
    Ready,
    Failed,
    Unavailable
}
