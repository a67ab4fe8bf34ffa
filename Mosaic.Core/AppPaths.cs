namespace Mosaic.Core;

/// <summary>Where the program keeps what it remembers between runs.</summary>
/// <remarks>On Linux these follow XDG_STATE_HOME and XDG_CACHE_HOME, so a run can be pointed elsewhere.</remarks>
public static class AppPaths
{
    private const string Folder = "magic-pmm";

    /// <summary>Gets the folder for small lasting state, such as the accepted notice.</summary>
    public static string StateDirectory => Under("XDG_STATE_HOME", ".local/state", "state");

    /// <summary>Gets the folder for things that can be made again, such as the thumbnail cache.</summary>
    public static string CacheDirectory => Under("XDG_CACHE_HOME", ".cache", "cache");

    /// <summary>Gets the thumbnail cache used when none is named.</summary>
    public static string DefaultCachePath => Path.Combine(CacheDirectory, "thumbnails.db");

    private static string Under(string variable, string fallback, string kind)
    {
        if (!OperatingSystem.IsLinux())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Folder, kind);
        }

        // An unset or relative value is ignored, as the XDG specification asks.
        var root = Environment.GetEnvironmentVariable(variable);
        return Path.Combine(string.IsNullOrEmpty(root) || !Path.IsPathRooted(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallback)
            : root, Folder);
    }
}
