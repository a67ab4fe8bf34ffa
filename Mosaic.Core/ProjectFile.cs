using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mosaic.Core;

/// <summary>Reads and writes a project as a JSON document.</summary>
public static class ProjectFile
{
    /// <summary>The extension of a project file, dotted.</summary>
    public const string Extension = ".mosaic";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Reads a project.</summary>
    /// <exception cref="IOException">The file could not be read.</exception>
    /// <exception cref="InvalidDataException">The file is not a project.</exception>
    public static Project Load(string path)
    {
        var json = File.ReadAllText(path);
        try
        {
            return JsonSerializer.Deserialize<Project>(json, Options)
                ?? throw new JsonException(Strings.ProjectEmpty);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.ProjectUnreadable, path, error.Message), error);
        }
    }

    /// <summary>Writes a project, adding <see cref="Extension"/> to a name that has no extension.</summary>
    /// <returns>The path written.</returns>
    public static string Save(Project project, string path)
    {
        ArgumentNullException.ThrowIfNull(project);
        var written = Path.HasExtension(path) ? path : path + Extension;
        File.WriteAllText(written, JsonSerializer.Serialize(project, Options));
        return written;
    }
}
