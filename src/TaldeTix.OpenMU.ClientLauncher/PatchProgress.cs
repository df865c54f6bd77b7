namespace TaldeTix.OpenMU.ClientLauncher;

// Progreso que se muestra al usuario: texto y archivo actual de un total (0 de 0 si no se sabe).
public sealed record PatchProgress(string Text, int Current, int Total);
