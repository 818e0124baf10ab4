/*
 * Builds the MAUI app with SkiaSharp and two named fonts, after hooking process-wide handlers that
 * append unhandled and unobserved task exceptions to a crash log.
 */
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui.Controls.Hosting;
using System.IO;

namespace MissileCommand;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            LogFatal("UnhandledException", e.ExceptionObject?.ToString());
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogFatal("UnobservedTaskException", e.Exception?.ToString());
            // Marks the exception observed once it is logged.
            e.SetObserved();
        };

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseSkiaSharp()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        return builder.Build();
    }

    private static void LogFatal(string kind, string? details)
    {
        try
        {
            // Appends to a log in the local application data folder; each entry is a round-trip
            // timestamp, the kind, the details and a blank line, and any failure is swallowed so
            // the handler itself cannot throw.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MissileCommand_crash.log");
            File.AppendAllText(path, $"[{DateTime.Now:O}] {kind}{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
