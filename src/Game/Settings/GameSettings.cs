using System.Text.Json;

namespace MissileCommand.Game.Settings;

/// <summary>
/// Player-tunable game options, persisted as JSON in the app data directory.
/// </summary>
public sealed class GameSettings
{
    public const int DefaultMissilesMultiplier = 1;
    public const int DefaultLaunchSpeed = 1;
    public const int DefaultBombSpeed = 1;
    public const float DefaultBlastRadius = 1.0f;
    public const bool DefaultSoundEnabled = true;
    public const int DefaultCityCount = 6;
    public const int DefaultLauncherCount = 3;
    public const int DefaultContrailLength = 1;
    public const int DefaultSmartBombAvoidance = 5;

    public const int MinMissilesMultiplier = 1;
    public const int MaxMissilesMultiplier = 10;
    public const int MinLaunchSpeed = 1;
    public const int MaxLaunchSpeed = 5;
    public const int MinBombSpeed = 1;
    public const int MaxBombSpeed = 5;
    public const float MinBlastRadius = 0.1f;
    public const float MaxBlastRadius = 5.0f;
    public const int MinCityCount = 1;
    public const int MaxCityCount = 10;
    public const int MinLauncherCount = 1;
    public const int MaxLauncherCount = 6;
    public const int MinContrailLength = 1;
    public const int MaxContrailLength = 100;
    public const int MinSmartBombAvoidance = 1;
    public const int MaxSmartBombAvoidance = 10;

    private const string FileName = "mcarcade_game_settings.json";
    private const string AndroidLogTag = "MissileCommand.Settings";

    public int MissilesMultiplier { get; set; } = DefaultMissilesMultiplier;
    public int LaunchSpeed { get; set; } = DefaultLaunchSpeed;
    public int BombSpeed { get; set; } = DefaultBombSpeed;
    public float BlastRadius { get; set; } = DefaultBlastRadius;
    public bool SoundEnabled { get; set; } = DefaultSoundEnabled;
    public int CityCount { get; set; } = DefaultCityCount;
    public int LauncherCount { get; set; } = DefaultLauncherCount;
    public int ContrailLength { get; set; } = DefaultContrailLength;
    public int SmartBombAvoidance { get; set; } = DefaultSmartBombAvoidance;

    /// <summary>
    /// ABM inventory per battery (10, 20, 30, …, 100).
    /// </summary>
    public int AbmsPerBattery => 10 * MissilesMultiplier;

    public static GameSettings CreateDefaults()
    {
        return new GameSettings();
    }

    public void ResetToDefaults()
    {
        MissilesMultiplier = DefaultMissilesMultiplier;
        LaunchSpeed = DefaultLaunchSpeed;
        BombSpeed = DefaultBombSpeed;
        BlastRadius = DefaultBlastRadius;
        SoundEnabled = DefaultSoundEnabled;
        CityCount = DefaultCityCount;
        LauncherCount = DefaultLauncherCount;
        ContrailLength = DefaultContrailLength;
        SmartBombAvoidance = DefaultSmartBombAvoidance;
    }

    public void Clamp()
    {
        MissilesMultiplier = Math.Clamp(MissilesMultiplier, MinMissilesMultiplier, MaxMissilesMultiplier);
        LaunchSpeed = Math.Clamp(LaunchSpeed, MinLaunchSpeed, MaxLaunchSpeed);
        BombSpeed = Math.Clamp(BombSpeed, MinBombSpeed, MaxBombSpeed);
        BlastRadius = Math.Clamp(BlastRadius, MinBlastRadius, MaxBlastRadius);
        BlastRadius = MathF.Round(BlastRadius, 1);
        CityCount = Math.Clamp(CityCount, MinCityCount, MaxCityCount);
        LauncherCount = Math.Clamp(LauncherCount, MinLauncherCount, MaxLauncherCount);
        ContrailLength = Math.Clamp(ContrailLength, MinContrailLength, MaxContrailLength);
        SmartBombAvoidance = Math.Clamp(SmartBombAvoidance, MinSmartBombAvoidance, MaxSmartBombAvoidance);
    }

    public GameSettings Clone() => new()
    {
        MissilesMultiplier = MissilesMultiplier,
        LaunchSpeed = LaunchSpeed,
        BombSpeed = BombSpeed,
        BlastRadius = BlastRadius,
        SoundEnabled = SoundEnabled,
        CityCount = CityCount,
        LauncherCount = LauncherCount,
        ContrailLength = ContrailLength,
        SmartBombAvoidance = SmartBombAvoidance,
    };

    private static string GetFilePath() => Path.Combine(FileSystem.AppDataDirectory, FileName);

    public static GameSettings Load()
    {
        try
        {
            var path = GetFilePath();
            if (!File.Exists(path))
            {
                Log($"Load: no file at {path}, defaults");
                return CreateDefaults();
            }

            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<GameSettings>(json, JsonOptions) ?? CreateDefaults();
            settings.Clamp();
            Log(
                $"Load OK: missiles={settings.MissilesMultiplier} launch={settings.LaunchSpeed} bomb={settings.BombSpeed} " +
                $"blast={settings.BlastRadius} cities={settings.CityCount} launchers={settings.LauncherCount} " +
                $"contrail={settings.ContrailLength} smartAvoid={settings.SmartBombAvoidance} sound={settings.SoundEnabled}");
            return settings;
        }
        catch (Exception ex)
        {
            Log($"Load failed: {ex}");
            return CreateDefaults();
        }
    }

    public void Save()
    {
        Clamp();
        try
        {
            var path = GetFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
            Log(
                $"Save OK → {path}: missiles={MissilesMultiplier} launch={LaunchSpeed} bomb={BombSpeed} " +
                $"blast={BlastRadius} cities={CityCount} launchers={LauncherCount} " +
                $"contrail={ContrailLength} smartAvoid={SmartBombAvoidance} sound={SoundEnabled}");
        }
        catch (Exception ex)
        {
            Log($"Save failed: {ex}");
            throw;
        }
    }

    private static void Log(string message)
    {
#if ANDROID
        AndroidLog.Debug(AndroidLogTag, message);
#elif DEBUG
        System.Diagnostics.Debug.WriteLine(message);
#endif
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
}

#if ANDROID
internal static class AndroidLog
{
    public static void Debug(string tag, string message)
    {
        try
        {
            Android.Util.Log.Debug(tag, message);
        }
        catch
        {
            System.Diagnostics.Debug.WriteLine($"{tag}: {message}");
        }
    }
}
#endif
