using MauiHost;
using Microsoft.Maui.Dispatching;

// The tests touch process-wide state (the dispatcher, the app, standard error, the app data
// folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MissileCommand.Tests;

public static class ProcessWide
{
    /// <summary>What runs on standard error while the action runs.</summary>
    public static string CaptureError(Action action)
    {
        var previous = Console.Error;
        var writer = new StringWriter();
        Console.SetError(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(previous);
        }
        return writer.ToString();
    }

    /// <summary>A main loop for this thread, as the platform installs before the app starts.</summary>
    public static MainLoop InstallLoop()
    {
        var loop = new MainLoop();
        DispatcherProvider.SetCurrent(loop);
        return loop;
    }

    /// <summary>A fresh, empty app data folder, reached through XDG_DATA_HOME.</summary>
    public static string FreshDataHome()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mc-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }
}
