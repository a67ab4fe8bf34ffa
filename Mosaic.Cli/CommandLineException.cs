namespace Mosaic.Cli;

/// <summary>
/// The exception thrown when a command line cannot be made sense of.
/// </summary>
public sealed class CommandLineException : Exception
{
    /// <summary>Initializes an instance of the <see cref="CommandLineException" /> class.</summary>
    public CommandLineException()
    {
    }

    /// <summary>Initializes an instance of the <see cref="CommandLineException" /> class.</summary>
    /// <param name="message">The message that describes the problem.</param>
    public CommandLineException(string message) : base(message)
    {
    }

    /// <summary>Initializes an instance of the <see cref="CommandLineException" /> class.</summary>
    /// <param name="message">The message that describes the problem.</param>
    /// <param name="innerException">The exception that is the cause of the current exception, or a <c>null</c> reference.</param>
    public CommandLineException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
