// Part of the stand-in for the MAUI platform (see MauiHost.cs): the file system that a platform
// build of Microsoft.Maui.Essentials brings, which the platform-less package leaves unimplemented.
using System.Reflection;
using Microsoft.Maui.Storage;

namespace MauiHost;

/// <summary>
/// App data and cache live in a folder for the app under local application data; packaged files
/// are read from the app's output folder.
/// </summary>
public sealed class HostFileSystem : IFileSystem
{
    private const string AppFolder = "MissileCommand";

    public HostFileSystem()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppFolder);
        AppDataDirectory = Path.Combine(root, "data");
        CacheDirectory = Path.Combine(root, "cache");
    }

    public string AppDataDirectory { get; }
    public string CacheDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(PackagePath(filename)));

    private static string PackagePath(string filename) => Path.Combine(AppContext.BaseDirectory, filename);

    /// <summary>FileSystem.SetCurrent is internal in the platform-less package, so it is reached by reflection.</summary>
    public static void Install()
    {
        var setCurrent = typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(nameof(FileSystem), "SetCurrent");
        setCurrent.Invoke(null, new object?[] { new HostFileSystem() });
    }
}
