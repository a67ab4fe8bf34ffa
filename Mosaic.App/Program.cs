using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Logging;

namespace Mosaic.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // MOSAIC_TRACE names a file to append Trace output to, flushed at exit.
        // Unset, tracing is free.
        string? tracePath = Environment.GetEnvironmentVariable("MOSAIC_TRACE");
        if (!string.IsNullOrEmpty(tracePath))
        {
            // Added before Avalonia starts so its warnings, routed to Trace below, land in the
            // file too.
            Trace.Listeners.Add(new TextWriterTraceListener(tracePath));
            // Each write reaches the file at once, since an abrupt kill skips the finally.
            Trace.AutoFlush = true; // kill -9 leaves no buffer to flush
        }
        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally { Trace.Flush(); }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);
}
