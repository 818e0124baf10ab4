/*
 * Edits a draft of the game settings and hands it back on save. The draft comes from Clone of the
 * given settings and is clamped before it fills the controls. Each slider handler snaps its
 * slider, copies every control into the draft through SyncDraftFromUi, which rounds and clamps,
 * and then redraws the labels. _suppressEvents keeps value changes made by code from re-entering
 * those handlers. Save persists the draft, passes a clone of it to the callback and pops a modal
 * page.
 */
using MissileCommand.Game.Settings;

namespace MissileCommand;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Every handler edits this draft; the callback gets a Clone of it, not the field itself.
    /// </summary>
    private readonly GameSettings _draft;
    private readonly Action<GameSettings> _onSaved;
    /// <summary>
    /// True while code writes control values, so the ValueChanged handlers return at once.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Set just before the callback so a second Save tap cannot call it twice; cleared on failure
    /// so Save can be retried.
    /// </summary>
    private bool _saveHandled;

    public SettingsPage(GameSettings current, Action<GameSettings> onSaved)
    {
        InitializeComponent();
        _draft = current.Clone();
        // Clamped first so the sliders start from in-range values.
        _draft.Clamp();
        _onSaved = onSaved;
        LoadUiFromDraft();
    }

    private void LoadUiFromDraft()
    {
        // Without this, setting MissilesSlider would fire its handler, and SyncDraftFromUi would
        // read LaunchSpeedSlider and the other sliders before they are loaded, overwriting the
        // draft fields with stale values.
        _suppressEvents = true;
        try
        {
            MissilesSlider.Value = _draft.MissilesMultiplier;
            LaunchSpeedSlider.Value = _draft.LaunchSpeed;
            BombSpeedSlider.Value = _draft.BombSpeed;
            BlastRadiusSlider.Value = _draft.BlastRadius;
            CityCountSlider.Value = _draft.CityCount;
            LauncherCountSlider.Value = _draft.LauncherCount;
            ContrailLengthSlider.Value = _draft.ContrailLength;
            SmartBombAvoidanceSlider.Value = _draft.SmartBombAvoidance;
            SoundSwitch.IsToggled = _draft.SoundEnabled;
        }
        finally
        {
            // The finally block turns handling back on even if an assignment throws.
            _suppressEvents = false;
        }

        RefreshLabels();
    }

    private void RefreshLabels()
    {
        MissilesValueLabel.Text = $"{_draft.MissilesMultiplier}  ({_draft.AbmsPerBattery}/launcher)";
        LaunchSpeedValueLabel.Text = $"{_draft.LaunchSpeed}×";
        BombSpeedValueLabel.Text = $"{_draft.BombSpeed}×";
        // Shows one decimal place, so a radius of 2 reads "2.0×".
        BlastRadiusValueLabel.Text = $"{_draft.BlastRadius:0.0}×";
        CityCountValueLabel.Text = _draft.CityCount.ToString();
        LauncherCountValueLabel.Text = _draft.LauncherCount.ToString();
        ContrailLengthValueLabel.Text = $"{_draft.ContrailLength}×";
        SmartBombAvoidanceValueLabel.Text = _draft.SmartBombAvoidance.ToString();
    }

    private void SyncDraftFromUi()
    {
        // Sliders report doubles, and Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5
        // becomes 4 before the cast.
        _draft.MissilesMultiplier = (int)Math.Round(MissilesSlider.Value);
        _draft.LaunchSpeed = (int)Math.Round(LaunchSpeedSlider.Value);
        _draft.BombSpeed = (int)Math.Round(BombSpeedSlider.Value);
        // Kept to tenths, the same step the blast-radius handler snaps to.
        _draft.BlastRadius = (float)Math.Round(BlastRadiusSlider.Value, 1);
        _draft.CityCount = (int)Math.Round(CityCountSlider.Value);
        _draft.LauncherCount = (int)Math.Round(LauncherCountSlider.Value);
        _draft.ContrailLength = (int)Math.Round(ContrailLengthSlider.Value);
        _draft.SmartBombAvoidance = (int)Math.Round(SmartBombAvoidanceSlider.Value);
        _draft.SoundEnabled = SoundSwitch.IsToggled;
        // Clamp runs last so out-of-range slider values are pulled back before RefreshLabels reads
        // the draft.
        _draft.Clamp();
    }

    private void OnMissilesChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        // Snaps the slider to a whole number; suppression stops this assignment from re-entering
        // the handler, so the sync below reads the snapped value.
        _suppressEvents = true;
        MissilesSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnLaunchSpeedChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        LaunchSpeedSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnBombSpeedChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        BombSpeedSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnBlastRadiusChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        // Snaps to tenths, so 1.34 becomes 1.3.
        BlastRadiusSlider.Value = Math.Round(e.NewValue, 1);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnCityCountChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        CityCountSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnLauncherCountChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        LauncherCountSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnContrailLengthChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        ContrailLengthSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnSmartBombAvoidanceChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
        _suppressEvents = true;
        SmartBombAvoidanceSlider.Value = Math.Round(e.NewValue);
        _suppressEvents = false;
        SyncDraftFromUi();
        RefreshLabels();
    }

    private void OnResetClicked(object? sender, EventArgs e)
    {
        // LoadUiFromDraft suppresses the handlers, so the reset values are not overwritten while
        // the sliders are reloaded.
        _draft.ResetToDefaults();
        LoadUiFromDraft();
    }

    private async void OnUserGuideClicked(object? sender, EventArgs e)
    {
        try
        {
            // Exceptions are swallowed here because none may escape an async void handler.
            await UserGuide.ShowAsync();
        }
        catch
        {
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (_saveHandled)
            return;
        try
        {
            // Synced again so the saved draft matches the controls.
            SyncDraftFromUi();
            _draft.Save();
            var applied = _draft.Clone();
            _saveHandled = true;
            // Runs before the page closes, with the flag already set.
            _onSaved(applied);
            await PopSelfAsync();
        }
        catch (Exception ex)
        {
            _saveHandled = false;
            try
            {
                // Any failure showing the alert is ignored.
                await DisplayAlert("Settings", "Could not save settings:\n" + ex.Message, "OK");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tries the page's own modal stack first, then Shell's; if both are empty nothing is popped,
    /// and navigation errors are swallowed.
    /// </summary>
    private async Task PopSelfAsync()
    {
        try
        {
            if (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
                return;
            }

            var shellNav = Shell.Current?.Navigation;
            if (shellNav != null && shellNav.ModalStack.Count > 0)
            {
                await shellNav.PopModalAsync();
                return;
            }
        }
        catch (Exception)
        {
        }
    }
}
