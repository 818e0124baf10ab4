/*
 * These tests drive the game engine directly, or through the game view laid out at 800 × 600, and
 * check the observable results. They cover the start press and aiming, battery choice and
 * refusals, blast scoring, ground hits, wave bonuses and bonus cities, game over and restart,
 * viewport rescaling, contrail tails and rendered pixel colours. Helpers advance time in fixed
 * steps and move warheads by hand, so each outcome can be reached in a known number of updates.
 * Tests that build the view install a dispatcher loop and capture standard error, which are both
 * process-wide state.
 */
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using MissileCommand.Game;
using MissileCommand.Game.Audio;
using MissileCommand.Game.Entities;
using MissileCommand.Game.Geometry;
using MissileCommand.Game.Rendering;
using MissileCommand.Game.Settings;
using MissileCommand.Views;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace MissileCommand.Tests;

public class PlayTests
{
    /// <summary>Engine, sound manager and view joined as MainPage joins them, laid out at 800 × 600.</summary>
    private static (MissileCommandEngine, SoundManager, MissileCommandGameView) NewGame(GameSettings? settings = null)
    {
        // Sets this thread's current dispatcher provider before the view is constructed, as the
        // platform does before the app starts.
        ProcessWide.InstallLoop();
        var engine = new MissileCommandEngine();
        // Settings are applied before the view exists, so values such as CityCount take effect
        // when a press starts the game.
        if (settings is not null)
            engine.ApplySettings(settings);
        var sound = new SoundManager();
        var view = new MissileCommandGameView(engine, sound);
        ((IView)view).Measure(800, 600);
        ((IView)view).Arrange(new Rect(0, 0, 800, 600));
        view.InvalidateSurface();
        return (engine, sound, view);
    }

    /// <summary>
    /// The touch is in view pixels with contact set to true, and the view maps it into field units.
    /// </summary>
    private static void Press(MissileCommandGameView view, float x, float y) =>
        ((ISKCanvasView)view).OnTouch(new SKTouchEventArgs(SKTouchAction.Pressed, SKMouseButton.Left, new SKPoint(x, y), true));

    private static List<string> Cues(MissileCommandEngine engine)
    {
        // Every cue the engine raises after this subscription is appended in order, so callers
        // subscribe before StartGame to see all of them.
        var cues = new List<string>();
        engine.SoundRequested += cues.Add;
        return cues;
    }

    /// <summary>Updates in small steps, taking every warhead and flier out of play unscored.</summary>
    private static void RunClearingEnemies(MissileCommandEngine engine, Func<bool> until)
    {
        // Runs at most 10,000 steps of 0.1 s, which is 1,000 s of game time, and stops as soon as
        // the condition holds; the assert below fails if it never does.
        for (var i = 0; i < 10_000 && !until(); i++)
        {
            engine.Update(0.1f);
            // Deactivating every enemy each step removes threats without scoring them, so nothing
            // is lost and no kill points are added.
            foreach (var e in engine.Enemies) e.Active = false;
            foreach (var f in engine.Fliers) f.Active = false;
        }
        Assert.True(until());
    }

    private static EnemyMissile FirstWarhead(MissileCommandEngine engine)
    {
        // Waits up to 100 steps of 0.05 s, which is 5 s of game time, for the first warhead to
        // appear.
        for (var i = 0; i < 100 && engine.Enemies.Count == 0; i++)
            engine.Update(0.05f);
        return engine.Enemies[0];
    }

    private static void Land(MissileCommandEngine engine, EnemyMissile warhead, Vector2 target)
    {
        // With target and position on the same point, the single short update below lands the
        // warhead there.
        warhead.Target = target;
        warhead.Position = target;
        engine.Update(0.01f);
    }

    [Fact]
    public async Task PressStartsAimsAndFiresThroughTheView()
    {
        var (engine, sound, view) = NewGame();
        await sound.InitializeAsync();

        // In the title phase a press starts wave 1 rather than firing.
        Press(view, 400, 300);
        Assert.Equal(GamePhase.Playing, engine.Phase);
        Assert.Equal(1, engine.Wave);

        // 800 × 600 gives a 308 × 231 field at a scale of 800 / 308.
        float scale = 800f / engine.FieldWidth;
        ((ISKCanvasView)view).OnTouch(new SKTouchEventArgs(SKTouchAction.Moved, SKMouseButton.Left, new SKPoint(200, 150), false));
        // The crosshair is the touch point divided by the scale: 200 / (800 / 308) = 77 and 150 /
        // (800 / 308) = 57.75.
        Assert.Equal(200 / scale, engine.Crosshair.X, 2);
        Assert.Equal(150 / scale, engine.Crosshair.Y, 2);

        // This second press fires. Standard error is captured because the sound manager,
        // initialised above, reports playback there.
        var played = ProcessWide.CaptureError(() => Press(view, 400, 200));
        var centre = engine.Batteries.Single(b => b.IsCenter);
        // The starting press fired nothing, so this single shot leaves 9 in the centre battery.
        Assert.Equal(9, centre.MissilesRemaining);
        Assert.Equal(centre.Index, Assert.Single(engine.Abms).BatteryIndex);
        Assert.Contains("audio: play 0.48 s", played);
    }

    [Fact]
    public void BatteryChoiceAndRefusals()
    {
        var engine = new MissileCommandEngine();
        var cues = Cues(engine);
        engine.StartGame();
        var left = engine.Batteries[0];
        var centre = engine.Batteries.Single(b => b.IsCenter);

        // The centre battery wins unless a side one is more than 30 units closer.
        engine.FireAt(new Vector2(centre.Position.X - 20, 60));
        // A target 20 units left of the centre battery gives no side battery a 30-unit lead, so
        // the centre battery fires.
        Assert.Equal(centre.Index, engine.Abms[^1].BatteryIndex);
        // A point straight above the left battery is more than 30 units closer to it than to the
        // centre, so the left battery fires.
        engine.FireAt(new Vector2(left.Position.X, 150));
        Assert.Equal(left.Index, engine.Abms[^1].BatteryIndex);

        // Too many in flight: refused before any missile is spent.
        while (engine.Abms.Count < engine.MaxAbmInFlight)
            engine.FireAt(new Vector2(centre.Position.X, 20));
        // This total is taken after the in-flight cap is reached, so the refused shot can be shown
        // to spend nothing.
        var before = engine.Batteries.Sum(b => b.MissilesRemaining);
        engine.FireAt(new Vector2(centre.Position.X, 20));
        Assert.Equal("cant_fire", cues[^1]);
        Assert.Equal(before, engine.Batteries.Sum(b => b.MissilesRemaining));

        // No battery with missiles left.
        engine.Update(1f);
        foreach (var b in engine.Batteries) b.MissilesRemaining = 0;
        // Clearing the cues lets the assert check that this shot raises exactly one cue.
        cues.Clear();
        engine.FireAt(new Vector2(centre.Position.X, 60));
        Assert.Equal(new[] { "cant_fire" }, cues);
    }

    [Fact]
    public void BlastDestroysWarheadAndScoresByTheMultiplier()
    {
        var engine = new MissileCommandEngine();
        engine.StartGame();
        var warhead = FirstWarhead(engine);

        // Aims at where the warhead will be after 0.5 s at its current velocity, so the blast
        // meets it.
        engine.FireAt(warhead.Position + warhead.Velocity * 0.5f);
        for (var i = 0; i < 40 && warhead.Active; i++)
            engine.Update(0.05f);

        Assert.False(warhead.Active);
        // A destroyed warhead is worth 25 points times the current multiplier.
        Assert.Equal(25 * engine.ScoreMultiplier, engine.Score);
        Assert.Single(engine.ContrailRemnants);
    }

    [Fact]
    public void WarheadThatLandsDestroysWhatIsUnderIt()
    {
        var engine = new MissileCommandEngine();
        engine.StartGame();
        var city = engine.Cities[2];

        Land(engine, FirstWarhead(engine), city.Position);

        Assert.False(city.Alive);
        Assert.Equal(5, engine.Cities.Count(c => c.Alive));
        Assert.Contains(engine.Explosions, e => e.IsNuclear);

        // A battery falls for the rest of its wave and stands again, full, in the next.
        var battery = engine.Batteries[0];
        // Four is below the full load, so the refill to AbmsPerBattery at the next wave is
        // visible.
        battery.MissilesRemaining = 4;
        Land(engine, FirstWarhead(engine), battery.Position);
        Assert.True(battery.Destroyed);
        RunClearingEnemies(engine, () => engine.Wave == 2 && engine.Phase == GamePhase.Playing);
        Assert.False(battery.Destroyed);
        Assert.Equal(engine.AbmsPerBattery, battery.MissilesRemaining);
    }

    [Fact]
    public void WaveBonusAndABonusCityEachTenThousandPoints()
    {
        var engine = new MissileCommandEngine();
        // Each battery's stock is scaled tenfold, which makes the end-of-wave bonus large enough
        // to pass 10,000 in four waves.
        engine.ApplySettings(new GameSettings { MissilesMultiplier = 10 });
        engine.StartGame();

        // Nothing fired and nothing lost: 300 missiles at 5 and 6 cities at 100.
        RunClearingEnemies(engine, () => engine.Phase == GamePhase.WaveBonus);
        // 300 × 5 + 6 × 100 = 1,500 + 600 = 2,100.
        Assert.Equal(2100, engine.Score);
        Assert.Equal(0, engine.BonusCities);

        // Waves 2 to 4 add 2100, 4200 and 4200 (the multiplier is 2 from wave 3): 12,600 banks one city.
        RunClearingEnemies(engine, () => engine.Wave == 4 && engine.Phase == GamePhase.WaveBonus);
        Assert.Equal(12600, engine.Score);
        Assert.Equal(1, engine.BonusCities);

        // The banked city rebuilds the first one that falls.
        RunClearingEnemies(engine, () => engine.Phase == GamePhase.Playing);
        // Landing on city 0 spends the banked city at once, so the city stays alive and the bank
        // returns to zero.
        Land(engine, FirstWarhead(engine), engine.Cities[0].Position);
        Assert.True(engine.Cities[0].Alive);
        Assert.Equal(0, engine.BonusCities);
    }

    [Fact]
    public void LastCityFallingEndsTheGameAndAPressStartsAgain()
    {
        // With one city, a single landing loses every city.
        var (engine, _, view) = NewGame(new GameSettings { CityCount = 1 });
        Press(view, 400, 300);

        Land(engine, FirstWarhead(engine), engine.Cities[0].Position);
        RunClearingEnemies(engine, () => engine.Phase == GamePhase.GameOver);
        Assert.Equal("THE END", engine.StatusMessage);

        Press(view, 400, 300);
        Assert.Equal(GamePhase.Playing, engine.Phase);
        Assert.True(engine.Cities[0].Alive);
    }

    [Fact]
    public void SetViewportKeepsEntitiesAtTheirRelativePlaces()
    {
        var engine = new MissileCommandEngine();
        engine.StartGame();
        var warhead = FirstWarhead(engine);
        // Records the warhead's position as fractions of the field size, which SetViewport must
        // preserve.
        float rx = warhead.Position.X / engine.FieldWidth, ry = warhead.Position.Y / engine.FieldHeight;

        engine.SetViewport(600, 900);

        Assert.Equal(rx, warhead.Position.X / engine.FieldWidth, 3);
        Assert.Equal(ry, warhead.Position.Y / engine.FieldHeight, 3);
        // The ground sits at 200 / 231 of the field height, whatever that height is.
        Assert.Equal(engine.FieldHeight * 200f / 231f, engine.GroundY, 2);
        Assert.All(engine.Cities, c => Assert.Equal(engine.GroundY, c.Position.Y));
    }

    [Fact]
    public void ContrailTailNeverReachesBehindItsOrigin()
    {
        // The warhead has moved 5 units from its origin, and its velocity (6, 8) gives the unit
        // direction (0.6, 0.8).
        var warhead = new EnemyMissile
        {
            Origin = new Vector2(10, 10),
            Position = new Vector2(13, 14),
            Velocity = new Vector2(6, 8),
        };

        // A tail length of 12 exceeds the 5 units travelled, so the tail is clamped to the origin.
        Assert.Equal(warhead.Origin, MissileCommandEngine.ComputeEnemyContrailTail(warhead, 12f));
        var tail = MissileCommandEngine.ComputeEnemyContrailTail(warhead, 2.5f);
        // With a length of 2.5 the tail is 13 − 0.6 × 2.5 = 11.5 and 14 − 0.8 × 2.5 = 12.
        Assert.Equal(11.5f, tail.X, 3);
        Assert.Equal(12f, tail.Y, 3);
    }

    [Fact]
    public void FrameShowsGroundCitiesBlastAndMushroomCloud()
    {
        var engine = new MissileCommandEngine();
        engine.StartGame();
        var warhead = FirstWarhead(engine);
        // Fires at a fixed point and steps until no interceptor is in flight, so one ordinary
        // blast exists next to the nuclear one.
        engine.FireAt(new Vector2(40, 60));
        for (var i = 0; i < 20 && engine.Abms.Count > 0; i++)
            engine.Update(0.05f);
        var nuked = engine.Cities[3];
        Land(engine, warhead, nuked.Position);
        var blast = engine.Explosions.Single(e => !e.IsNuclear);
        var nuke = engine.Explosions.Single(e => e.IsNuclear);
        // Fixing both ages makes radii and colours deterministic.
        blast.Age = 0.9f;
        nuke.Age = 1.0f;

        var info = new SKImageInfo(512, 462);
        using var surface = SKSurface.Create(info);
        GameRenderer.Draw(surface.Canvas, info, engine, 2f, 0f, 0f);
        using var bitmap = SKBitmap.FromImage(surface.Snapshot());
        // Converts field units to pixels at the drawing scale of 2, truncating toward zero.
        SKColor At(float x, float y) => bitmap.GetPixel((int)(x * 2), (int)(y * 2));

        Assert.Equal(new SKColor(0, 140, 0), At(4, engine.GroundY + 20));
        Assert.Equal(new SKColor(0, 255, 0), At(engine.Cities[0].Position.X, engine.GroundY - 5));
        Assert.Equal(new SKColor(255, 200, 0), At(blast.Position.X + 10, blast.Position.Y + 10));
        Assert.Equal(new SKColor(255, 80, 0), At(blast.Position.X + 23, blast.Position.Y));

        // Held at full size, 1.0 s into its 3.4 s: a stem, a cap and a fire core partly cooled.
        float r = nuke.CurrentRadius, cool = 1.0f / 3.4f, capY = nuke.Position.Y - r * 1.3f;
        // The expected colour blends the hot colour toward the cooled one by 1 / 3.4 ≈ 0.294; for
        // red that is 255 + (90 − 255) × 0.294 ≈ 206.
        Assert.Equal(Lerp(new SKColor(255, 140, 40), new SKColor(90, 85, 80), cool), At(nuke.Position.X, nuke.Position.Y - r * 0.5f));
        Assert.Equal(Lerp(new SKColor(255, 220, 80), new SKColor(200, 195, 185), cool), At(nuke.Position.X + r * 0.8f, capY));
        Assert.Equal(Lerp(new SKColor(255, 255, 220), new SKColor(110, 105, 100), cool), At(nuke.Position.X, capY + r * 0.1f));
    }

    /// <summary>
    /// Casting each channel to byte truncates the blended value, so 206.5 becomes 206.
    /// </summary>
    private static SKColor Lerp(SKColor a, SKColor b, float t) => new(
        (byte)(a.Red + (b.Red - a.Red) * t), (byte)(a.Green + (b.Green - a.Green) * t), (byte)(a.Blue + (b.Blue - a.Blue) * t));
}
