using System.Reflection;
using System.Text.Json;
using MauiHost;
using Microsoft.Maui.Controls;
using MissileCommand.Game;
using MissileCommand.Game.Entities;
using MissileCommand.Game.Settings;
using MissileCommand.Views;

namespace MissileCommand.Tests;

/// <summary>The program as the host stand-in starts it: window, pages, settings and the guide.</summary>
public class HostTests
{
    private readonly string _dataHome = ProcessWide.FreshDataHome();
    private readonly StringWriter _output = new();

    private string SettingsFile => Path.Combine(_dataHome, "MissileCommand", "data", "mcarcade_game_settings.json");

    private Host StartHost() => Host.Start(_output);

    /// <summary>
    /// This is read by reflection, so renaming or retyping the field breaks every test that calls
    /// it.
    /// </summary>
    private static MissileCommandEngine Engine(Page page) =>
        (MissileCommandEngine)typeof(MainPage).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;

    private static T Named<T>(Host host, string name) => (T)host.TopPage.FindByName(name);

    [Fact]
    public void StartOpensTheWindowOnTheShellWithTheGameRunning()
    {
        var host = StartHost();

        Assert.StartsWith("window: Missile Command", _output.ToString());
        Assert.IsType<AppShell>(host.Window.Page);
        var main = Assert.IsType<MainPage>(host.TopPage);
        var gameHost = (ContentView)main.FindByName("GameHost");
        Assert.IsType<MissileCommandGameView>(gameHost.Content);
        // 800 is the frame width the host gives the window at start, so the game view filled the
        // page's width.
        Assert.Equal(800, gameHost.Content.Width);

        // Running the loop for 0.2 s lets the dispatcher timer tick the engine while it is still
        // on the title.
        host.Execute("wait 0.2");
        Assert.True(Engine(main).TitlePulse > 0.1f);
        // A Pressed touch during the Title phase calls StartGame rather than FireAt.
        host.Execute("click 400 300");
        Assert.Equal(GamePhase.Playing, Engine(main).Phase);
    }

    [Fact]
    public void LoopStopsUnderSettingsAndResumesWithoutALeap()
    {
        var host = StartHost();
        var engine = Engine(host.TopPage);
        // Opening settings stops the game view's timer, so the wait below must leave TitlePulse
        // exactly unchanged.
        host.Execute("tap ⚙");
        var pulse = engine.TitlePulse;

        host.Execute("wait 0.5");
        Assert.Equal(pulse, engine.TitlePulse);

        host.Execute("tap Save");
        host.Execute("wait 0.1");
        // Start resets the tick clock, so 0.1 s of waiting advances the pulse by a small amount
        // rather than replaying the half second spent stopped; the range leaves room for loop
        // timing.
        Assert.InRange(engine.TitlePulse - pulse, 0.01f, 0.3f);
    }

    [Fact]
    public void SettingsShowSnapSaveApplyAndLoadAgain()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, """{ "CityCount": 4 }""");
        var host = StartHost();
        var main = host.TopPage;
        Assert.Equal(4, Engine(main).Cities.Count);

        host.Execute("tap ⚙");
        Assert.IsType<SettingsPage>(host.TopPage);
        Assert.Equal(4, Named<Slider>(host, "CityCountSlider").Value);

        host.Execute("set CityCountSlider 2.6");
        // The test expects the slider to snap 2.6 to the whole number 3 and its value label to
        // follow.
        Assert.Equal(3, Named<Slider>(host, "CityCountSlider").Value);
        Assert.Equal("3", Named<Label>(host, "CityCountValueLabel").Text);
        host.Execute("set SoundSwitch false");

        host.Execute("tap Save");
        Assert.Same(main, host.TopPage);
        using (var json = JsonDocument.Parse(File.ReadAllText(SettingsFile)))
        {
            Assert.Equal(3, json.RootElement.GetProperty("CityCount").GetInt32());
            Assert.False(json.RootElement.GetProperty("SoundEnabled").GetBoolean());
        }
        Assert.Equal(3, Engine(main).Cities.Count);
        // Saving applies the settings to the running engine, which is back on the title with 3
        // cities.
        Assert.Equal(GamePhase.Title, Engine(main).Phase);

        // A new MainPage loads the saved file, which shows the save reached disk in a form Load
        // reads.
        Assert.Equal(3, Engine(new MainPage()).Settings.CityCount);
    }

    [Fact]
    public void ResetAllRestoresDefaultsWithoutSaving()
    {
        var host = StartHost();
        host.Execute("tap ⚙");
        host.Execute("set MissilesSlider 7");
        host.Execute("set BlastRadiusSlider 2.37");
        // The missiles label shows the multiplier and, in brackets, ten missiles per launcher for
        // each step: 7 gives 70.
        Assert.Equal("7  (70/launcher)", Named<Label>(host, "MissilesValueLabel").Text);
        Assert.Equal("2.4×", Named<Label>(host, "BlastRadiusValueLabel").Text);

        host.Execute("tap Reset All");

        Assert.Equal(1, Named<Slider>(host, "MissilesSlider").Value);
        Assert.Equal("1  (10/launcher)", Named<Label>(host, "MissilesValueLabel").Text);
        Assert.Equal("1.0×", Named<Label>(host, "BlastRadiusValueLabel").Text);
        // Reset All changes only what the page shows; no file is written into the fresh data home.
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void LoadClampsOutOfRangeValuesAndFallsBackOnABrokenFile()
    {
        StartHost();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);

        File.WriteAllText(SettingsFile, """{ "CityCount": 99, "BlastRadius": 0.01, "LauncherCount": 0 }""");
        var clamped = GameSettings.Load();
        // Each out-of-range value is pulled to its bound: 99 cities to 10, a 0.01 radius to 0.1,
        // zero launchers to 1.
        Assert.Equal((10, 0.1f, 1), (clamped.CityCount, clamped.BlastRadius, clamped.LauncherCount));

        File.WriteAllText(SettingsFile, "{ broken");
        var fallback = GameSettings.Load();
        // JSON that cannot be parsed gives the defaults of 6 cities, 3 launchers and a multiplier
        // of 1.
        Assert.Equal((6, 3, 1), (fallback.CityCount, fallback.LauncherCount, fallback.MissilesMultiplier));
    }

    [Fact]
    public void UserGuideShowsThePackagedGuideAndCloses()
    {
        var host = StartHost();
        host.Execute("tap ⚙");
        host.Execute("tap User Guide");
        // The wait runs posted work on the loop, so the guide's text is in place before it is
        // checked.
        host.Execute("wait 0.2");

        Assert.IsType<UserGuidePage>(host.TopPage);
        Assert.StartsWith("Missile Command\n═══", Named<Label>(host, "GuideLabel").Text);
        Assert.Contains("Smart Bomb Avoidance  ·  1 (easy) – 10 (max)  ·  5", Named<Label>(host, "GuideLabel").Text);

        host.Execute("tap Close");
        Assert.IsType<SettingsPage>(host.TopPage);
    }

    [Fact]
    public void ReadableTextRules()
    {
        var text = UserGuide.ToReadableText(
            "# Controls\r\n## Scoring points\n### Small\n| A | B |\n|---|:--:|\n| **x** | 1 |\n```\nUse **bold** and `code`\n");

        // Level-one and level-two headings get underline rows, while a level-three heading stays
        // plain. Table rows join their cells with a spaced dot and drop the separator row. The
        // fence line is dropped. Bold and code marks are stripped from prose but kept inside table
        // cells. CRLF is compared as LF.
        Assert.Equal(
            "Controls\n" + new string('═', 10) + "\n\n" +
            "Scoring points\n" + new string('─', 17) + "\n\n" +
            "Small\n" +
            "A  ·  B\n" +
            "**x**  ·  1\n" +
            "Use bold and code\n",
            text.Replace("\r\n", "\n"));
    }
}
