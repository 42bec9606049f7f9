/*
 * Formats the assembly version as a release (major.minor) and a build number for display.
 */
namespace QUAVARIO;

public static class AppVersion
{
    public static Version Number => typeof(AppVersion).Assembly.GetName().Version!;
    public static string Release => $"{Number.Major}.{Number.Minor}";
    public static int Build => Number.Build;
    public static string Display => $"Version {Release} · Build {Build}";
}
