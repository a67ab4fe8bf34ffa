using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Mosaic.Core;

/// <summary>What the program says about itself.</summary>
public static class Product
{
    /// <summary>Gets what the program does not promise.</summary>
    public static string Disclaimer => Strings.Disclaimer;

    /// <summary>Gets where to send a word about the program.</summary>
    public static string Feedback => Strings.Feedback;

    /// <summary>Gets the notice shown by --help, --version and the first run.</summary>
    public static string Notice => Strings.DisclaimerTitle + Environment.NewLine + Disclaimer
        + Environment.NewLine + Environment.NewLine + Strings.FeedbackTitle + Environment.NewLine + Feedback;

    /// <summary>Gets a hash of <see cref="Notice"/>, so a changed notice reads as not yet accepted.</summary>
    public static string NoticeHash
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Notice.ReplaceLineEndings("\n"))));

    /// <summary>The version an assembly was built as, without any source revision.</summary>
    public static string VersionOf(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? version : version[..plus];
    }
}
