using System;
using System.IO;
using Mosaic.Core;

namespace Mosaic.App;

/// <summary>Remembers acceptance of THIS notice, so an update that changes it
/// asks again while an update that doesn't stays quiet. The hash of the notice
/// is what gets stored and compared.</summary>
public static class Acceptance
{
    /// <summary>The file that holds the hash of the accepted notice.</summary>
    public static string DefaultPath => Path.Combine(AppPaths.StateDirectory, "notice-accepted");

    /// <summary>True iff the user accepted the notice shipping in this build.
    /// Any other content, or a missing/unreadable file, asks again.</summary>
    public static bool IsAccepted(string path)
    {
        // Trimmed so a trailing newline or whitespace added by hand still matches; the hash
        // compares exactly otherwise.
        try { return File.Exists(path) && File.ReadAllText(path).Trim() == Product.NoticeHash; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Stores the hash rather than a flag, so a changed notice reads as not accepted.
    /// </summary>
    public static void Accept(string path)
    {
        try
        {
            // The state directory may not exist on first run; WriteAllText fails without it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Product.NoticeHash);
        }
        // Not being able to remember must not trap the user in an unclosable gate.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
