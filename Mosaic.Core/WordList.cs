namespace Mosaic.Core;

/// <summary>The words drawn as tiles, one entry a line.</summary>
/// <remarks>Two lists are equal when their entries are, in order.</remarks>
[System.Text.Json.Serialization.JsonConverter(typeof(WordListConverter))]
public sealed class WordList : IEquatable<WordList>
{
    private readonly string[] _entries;

    private WordList(string[] entries) => _entries = entries;

    /// <summary>Gets the list with no words.</summary>
    public static WordList Empty { get; } = new([]);

    /// <summary>Gets the number of words.</summary>
    public int Count => _entries.Length;

    /// <summary>Gets the words, in order.</summary>
    public IReadOnlyList<string> Entries => _entries;

    /// <summary>Reads one word or phrase a line; surrounding spaces and blank lines are dropped.</summary>
    public static WordList Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var entries = text.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        return entries.Length == 0 ? Empty : new WordList(entries);
    }

    /// <inheritdoc />
    public bool Equals(WordList? other)
        => other is not null && _entries.AsSpan().SequenceEqual(other._entries);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as WordList);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var entry in _entries)
        {
            hash.Add(entry, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }

    /// <summary>Written to a project file as an array of its entries.</summary>
    private sealed class WordListConverter : System.Text.Json.Serialization.JsonConverter<WordList>
    {
        public override WordList Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
            System.Text.Json.JsonSerializerOptions options)
            => Parse(string.Join('\n',
                System.Text.Json.JsonSerializer.Deserialize<string[]>(ref reader, options) ?? []));

        public override void Write(System.Text.Json.Utf8JsonWriter writer, WordList value,
            System.Text.Json.JsonSerializerOptions options)
            => System.Text.Json.JsonSerializer.Serialize(writer, value._entries, options);
    }
}
