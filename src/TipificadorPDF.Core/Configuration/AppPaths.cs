namespace TipificadorPDF.Core.Configuration;

/// <summary>
/// Resuelve dónde guardar ajustes y licencia: carpeta compartida (ProgramData) por defecto,
/// o carpeta de la app si existe portable.txt junto al ejecutable.
/// </summary>
public static class AppPaths
{
    private const string PortableMarkerFileName = "portable.txt";

    /// <summary>
    /// Must stay declared before IsPortable and PortableSettingsDirectory, because static
    /// initializers run in textual order and those two read this value.
    /// </summary>
    public static string ApplicationDirectory { get; } = ResolveApplicationDirectory();

    /// <summary>
    /// Checked once when the type initializes, so adding or removing portable.txt only takes effect
    /// after a restart.
    /// </summary>
    public static bool IsPortable { get; } =
        File.Exists(Path.Combine(ApplicationDirectory, PortableMarkerFileName));

    /// <summary>Todos los usuarios (sin administradores): requiere que ProgramData permita escritura en Users.</summary>
    public static string InstalledSettingsDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TipiDV");

    /// <summary>Compatibilidad con versiones anteriores.</summary>
    public static string LegacySettingsDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TipificadorPDF");

    /// <summary>Carpeta data junto al .exe (modo portable).</summary>
    public static string PortableSettingsDirectory { get; } =
        Path.Combine(ApplicationDirectory, "data");

    /// <summary>
    /// The settings, license and scans paths all follow this choice.
    /// </summary>
    public static string SettingsDirectory =>
        IsPortable ? PortableSettingsDirectory : InstalledSettingsDirectory;

    public static string SettingsFilePath =>
        Path.Combine(SettingsDirectory, "settings.json");

    public static string LicenseFilePath =>
        Path.Combine(SettingsDirectory, "license.json");

    public static string ScanTempDirectory =>
        Path.Combine(SettingsDirectory, "scans");

    private static string ResolveApplicationDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDir))
            return Environment.CurrentDirectory;

        // Trailing separators are trimmed, so "C:\App\" becomes "C:\App".
        return Path.GetFullPath(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }
}
