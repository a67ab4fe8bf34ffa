namespace Mosaic.Core;

/// <summary>Makes names safe to write on any of the systems the program runs on.</summary>
public static class SafeFileName
{
    // The characters Windows refuses, which include the one Linux refuses, plus control characters.
    private static readonly char[] Refused = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>Replaces each character no file system takes with an underscore.</summary>
    public static string Sanitise(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var chars = name.Select(c => char.IsControl(c) || Refused.Contains(c) ? '_' : c).ToArray();
        // Windows drops trailing dots and spaces, which would quietly change the name.
        var safe = new string(chars).Trim().TrimEnd('.');
        return safe.Length == 0 ? "_" : safe;
    }

    /// <summary>Sanitises the file name of a path and leaves its folder as it is.</summary>
    public static string SanitisePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var folder = Path.GetDirectoryName(path);
        var name = Sanitise(Path.GetFileName(path));
        return string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);
    }
}
