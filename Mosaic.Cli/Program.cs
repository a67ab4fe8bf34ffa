using Mosaic.Cli;
using Mosaic.Core;

/// <summary>
/// Runs the mosaic maker from the command line.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // Ctrl-C cancels the job in progress rather than killing the program without warning.
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // The first Ctrl-C only asks the render to stop and keeps the process alive; a second
            // one, once cancellation is already requested, lets the default handling end the
            // program.
            e.Cancel = !cancellation.IsCancellationRequested;
            cancellation.Cancel();
        };
        return MosaicCommand.Run(args, Console.Out, Console.Error, cancellation.Token);
    }
}
