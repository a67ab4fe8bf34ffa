namespace Mosaic.App.Model;

/// <summary>How a message reads: its mark and colour.</summary>
public enum Severity
{
    None,
    Success,
    Warning,
    Error,
}

/// <summary>The library holds nothing a mosaic can be made of; the message says why.</summary>
public sealed class LibraryUnusableException(string message) : Exception(message);
