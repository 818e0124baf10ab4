/*
 * Hosts the game page. It owns one engine, one sound manager and the view that draws the engine,
 * loads saved settings into the engine and sound manager, and places the view in GameHost.
 * Settings are edited on a modal page whose save callback persists the values and restarts the
 * engine. Each appearance reconciles the settings on disk with the engine and starts the render
 * loop, and disappearing stops it.
 */
using MissileCommand.Game;
using MissileCommand.Game.Audio;
using MissileCommand.Game.Entities;
using MissileCommand.Game.Settings;
using MissileCommand.Views;

namespace MissileCommand;

public partial class MainPage : ContentPage
{
    private readonly MissileCommandEngine _engine = new();
    private readonly SoundManager _soundManager = new();
    private readonly MissileCommandGameView _gameView;
    /// <summary>
    /// Set on first appearance, so the new game and audio start only once.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Blocks repeated taps from pushing a second settings page while a push is awaited; it is
    /// cleared in finally once the push ends.
    /// </summary>
    private bool _settingsOpen;

    public MainPage()
    {
        InitializeComponent();

        var settings = GameSettings.Load();
        _engine.ApplySettings(settings, restartToTitle: false);
        _soundManager.Enabled = settings.SoundEnabled;

        _gameView = new MissileCommandGameView(_engine, _soundManager);
        GameHost.Content = _gameView;
    }

    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        if (_settingsOpen) return;
        _settingsOpen = true;
        try
        {
            var page = new SettingsPage(_engine.Settings.Clone(), OnSettingsSaved);
            var nav = Shell.Current?.Navigation;
            if (nav != null)
                await nav.PushModalAsync(page);
            else
                await Navigation.PushModalAsync(page);
        }
        catch (Exception)
        {
        }
        finally
        {
            _settingsOpen = false;
        }
    }

    /// <summary>
    /// A failure is left to the settings page, which shows it and stays open.
    /// </summary>
    private void OnSettingsSaved(GameSettings settings)
    {
        // Clamped before saving, so the stored file and the engine both get the bounded values.
        settings.Clamp();
        settings.Save();
        _soundManager.Enabled = settings.SoundEnabled;
        _engine.ApplySettings(settings, restartToTitle: true);
        // If the engine is not on the title screen after applying, a new game is started.
        if (_engine.Phase != GamePhase.Title)
            _engine.NewGame();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Re-evaluate settings whenever the page becomes visible. Settings on disk
        // are always the source of truth — if they changed, apply them.
        try
        {
            var current = GameSettings.Load();
            // Any difference, even in sound alone, reapplies the whole settings object.
            if (!SettingsEqual(current, _engine.Settings))
            {
                _soundManager.Enabled = current.SoundEnabled;
                // Apply to the current game only when not playing.
                _engine.ApplySettings(current, restartToTitle: _engine.Phase == GamePhase.Title || _engine.Phase == GamePhase.GameOver);
            }
        }
        catch
        {
            // Settings load shouldn't be able to break the page.
        }

        if (!_started)
        {
            _started = true;
            _engine.NewGame();
            _gameView.Start();
            // Audio start is not awaited; InitAudioAsync catches its own failures.
            _ = InitAudioAsync();
        }
        else
        {
            // Re-appearing after a modal pops — restart the render loop.
            _gameView.Start();
        }
    }

    /// <summary>
    /// Compares field by field; BlastRadius is a float, so values within 0.05 count as equal, e.g.
    /// 1.00 and 1.04 cause no reapply.
    /// </summary>
    private static bool SettingsEqual(GameSettings a, GameSettings b)
        => a.MissilesMultiplier == b.MissilesMultiplier &&
           a.LaunchSpeed == b.LaunchSpeed &&
           a.BombSpeed == b.BombSpeed &&
           Math.Abs(a.BlastRadius - b.BlastRadius) < 0.05f &&
           a.SoundEnabled == b.SoundEnabled &&
           a.CityCount == b.CityCount &&
           a.LauncherCount == b.LauncherCount &&
           a.ContrailLength == b.ContrailLength &&
           a.SmartBombAvoidance == b.SmartBombAvoidance;

    private async Task InitAudioAsync()
    {
        try
        {
            // Audio initialisation waits half a second after first appearance; any failure from
            // the delay or the initialisation is caught here.
            await Task.Delay(500);
            await _soundManager.InitializeAsync();
        }
        catch { }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops the render loop, which OnAppearing starts again.
        _gameView.Stop();
    }
}
