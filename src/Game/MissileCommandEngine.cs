/*
 * Simulates a missile-defence arcade game on a logical field whose size follows the view's aspect
 * ratio. A host calls SetViewport on resize, ApplySettings for options, SetCrosshair and FireAt
 * for input, and Update once per frame with elapsed seconds. It reads the public lists and
 * properties and listens to SoundRequested and StateChanged. Update dispatches on Phase: during
 * play it moves interceptors, warheads and fliers, ages blasts and trails, resolves hits, spawns
 * from per-wave budgets and then tests for wave end, in that order. StartGame moves from Title or
 * GameOver to Playing, each finished wave passes through a timed WaveBonus pause, and the game
 * ends in GameOver once no city is left at a wave's end or start.
 */
using MissileCommand.Game.Entities;
using MissileCommand.Game.Geometry;
using MissileCommand.Game.Settings;

namespace MissileCommand.Game;

/// <summary>
/// Core simulation for a Missile Command-style arcade game.
///
/// Classic field (256×231) scales to fill the view. Field height and width both follow the
/// actual playfield aspect ratio so the game stretches vertically and horizontally.
///
/// Cities and batteries sit on the ground line near the bottom of the screen.
///
/// Waves intentionally ramp each level: more incoming warheads, faster descents, and smart bombs.
/// Movement frame-rate independent: speeds are expressed in units per second (classic 60 fps scaled).
/// </summary>
public sealed class MissileCommandEngine
{
    /// <summary>Original Atari Missile Command logical width.</summary>
    public const float ClassicFieldWidth = 256f;

    /// <summary>Original Atari Missile Command logical height.</summary>
    public const float ClassicFieldHeight = 231f;

    /// <summary>Ground top (cities and battery tops land here).</summary>
    public float GroundY { get; private set; } = ClassicGroundY;

    /// <summary>Classic ground line Y.</summary>
    private const float ClassicGroundY = 200f;

    /// <summary>Padding that keeps the crosshair away from the field edges and the ground.</summary>
    private const float CrosshairTopPad = 8f;

    /// <summary>Maximum simultaneous incoming warheads on screen (classic: 8).</summary>
    public const int MaxEnemyOnScreen = 8;

    /// <summary>Points between bonus cities (classic Missile Command: 10 000).</summary>
    public const int BonusCityInterval = 10_000;

    /// <summary>Max radius for player ABM detonations.</summary>
    public const float ExplosionMaxRadius = 26f;
    /// <summary>
    /// Size cap for the explosion pool; CreateExplosion evicts an entry before adding once this
    /// many exist, and it also bounds MaxAbmInFlight from above.
    /// </summary>
    public const int MaxExplosions = 48;
    /// <summary>
    /// After inactive warheads are removed each frame, the list is trimmed to this many by dropping
    /// its earliest entries.
    /// </summary>
    public const int MaxEnemiesStored = 64;
    /// <summary>
    /// After detonated interceptors are removed each frame, the list is trimmed to this many by
    /// dropping its earliest entries.
    /// </summary>
    public const int MaxAbmsStored = 16;

    /// <summary>
    /// Base enemy missile contrail length (world units) at <see cref="GameSettings.ContrailLength"/> = 1.
    /// Scales linearly with the setting (1–100).
    /// </summary>
    public const float BaseEnemyContrailLength = 12f;

    /// <summary>Ordinary incoming missiles still to spawn this wave.</summary>
    private int _waveMissilesRemaining;

    /// <summary>
    /// Smart bombs still to spawn this wave; set by BeginWave and zeroed by BeginLastCityCollapse.
    /// </summary>
    private int _waveSmartBombsRemaining;
    /// <summary>
    /// Bombers or satellites still to spawn this wave; a new flier spawns only while no other flier
    /// is active.
    /// </summary>
    private int _waveFlierSpawnsRemaining;
    /// <summary>
    /// Seconds until the next warhead or smart bomb may spawn; counts down every playing frame and
    /// is reset to a random delay after each spawn.
    /// </summary>
    private float _spawnCooldown;
    /// <summary>
    /// Seconds until the next flier may spawn; it can go negative and stays there until a flier is
    /// actually launched.
    /// </summary>
    private float _flierSpawnCooldown;
    /// <summary>
    /// Largest Y (nearest the ground, since Y grows downward) among active warheads, recomputed
    /// from zero in each UpdateEnemies pass; UpdateSpawning holds back new drops while it is below
    /// the wave's cutoff line.
    /// </summary>
    private float _highestEnemyY;
    /// <summary>
    /// Score already converted into bonus cities, always a multiple of BonusCityInterval; e.g.
    /// after crossing 20 000 it is 20 000, so the next city comes at 30 000.
    /// </summary>
    private int _lastBonusThreshold;
    /// <summary>
    /// Cities and batteries persist across layout changes; EnsureGroundCounts only adds or removes
    /// at the end, so surviving entries keep their state.
    /// </summary>
    private readonly List<City> _cities = new();
    private readonly List<MissileBattery> _batteries = new();
    private readonly List<Abm> _abms = new();
    private readonly List<EnemyMissile> _enemies = new();
    private readonly List<Flier> _fliers = new();
    private readonly List<Explosion> _explosions = new();
    private readonly List<EnemyContrailRemnant> _contrailRemnants = new();
    /// <summary>
    /// Single source for every spawn position, target choice, chance and delay.
    /// </summary>
    private readonly Random _rng = new();

    /// <summary>
    /// Raised with a sound key such as "launch", "explosion", "cant_fire" or "game_over" at the
    /// moment the event happens inside an engine call.
    /// </summary>
    public event Action<string>? SoundRequested;
    /// <summary>
    /// Raised after discrete changes such as firing, settings, wave start or end and game over, not
    /// on every Update frame.
    /// </summary>
    public event Action? StateChanged;

    public float FieldWidth { get; private set; } = ClassicFieldWidth;
    public float FieldHeight { get; private set; } = ClassicFieldHeight;
    /// <summary>Bottom strip height below the ground line.</summary>
    public float GroundDepth => Math.Max(8f, FieldHeight - GroundY);
    /// <summary>
    /// Smallest Y the crosshair may take; SetViewport resets it to CrosshairTopPad.
    /// </summary>
    public float CrosshairMinY { get; private set; } = CrosshairTopPad;

    public GameSettings Settings { get; private set; } = GameSettings.CreateDefaults();

    /// <summary>
    /// Starts at the centre of the classic 256-wide field, 80 units down.
    /// </summary>
    public Vector2 Crosshair { get; private set; } = new Vector2(128f, 80f);

    /// <summary>Cities in layout order (spans full field width).</summary>
    public IReadOnlyList<City> Cities => _cities;

    /// <summary>Missile batteries in layout order (centered and side notches).</summary>
    public IReadOnlyList<MissileBattery> Batteries => _batteries;
    public IReadOnlyList<Abm> Abms => _abms;
    public IReadOnlyList<EnemyMissile> Enemies => _enemies;
    public IReadOnlyList<Flier> Fliers => _fliers;
    public IReadOnlyList<Explosion> Explosions => _explosions;
    public IReadOnlyList<EnemyContrailRemnant> ContrailRemnants => _contrailRemnants;
    public GamePhase Phase { get; private set; } = GamePhase.Title;
    public int Score { get; private set; }
    public int HighScore { get; private set; }
    public int Wave { get; private set; } = 1;
    /// <summary>Score multiplier; rises every two waves, capped at 6.</summary>
    public int ScoreMultiplier => Math.Min(6, 1 + (Wave - 1) / 2);
    public string StatusMessage { get; private set; } = "MISSILE COMMAND";
    public bool CrosshairVisible { get; private set; } = true;
    public int AbmsPerBattery => Settings.AbmsPerBattery;
    public int BonusCities { get; private set; }
    /// <summary>Cities destroyed since the wave started (affects target picking when &gt;= 2).</summary>
    public int CitiesDestroyedThisWave { get; private set; }
    /// <summary>
    /// Seconds left in the WaveBonus pause; EndWave sets it to 2.5 and UpdateWaveBonus starts the
    /// next wave once it reaches zero.
    /// </summary>
    public float WaveBonusTimer { get; private set; }
    /// <summary>
    /// Only ever grows by dt, in every phase; nothing in the engine resets it.
    /// </summary>
    public float TitlePulse { get; private set; }
    /// <summary>
    /// Set to 0.2 seconds when a shot is refused and counted down by Update; values at or below
    /// zero mean no flash.
    /// </summary>
    public float FlashTimer { get; private set; }
    /// <summary>Max player missiles in flight at once (at least 8).</summary>
    public int MaxAbmInFlight => Math.Clamp(8 + (Settings.MissilesMultiplier - 1), 8, MaxExplosions);

    /// <summary>
    /// Builds the ground entities from the default settings and positions them on the classic
    /// 256×231 field before any viewport is known.
    /// </summary>
    public MissileCommandEngine()
    {
        EnsureGroundCounts();
        ApplyGroundLayout();
    }

    /// <summary>
    /// Replaces the settings with a clamped clone and rebuilds the ground layout; the old city and
    /// launcher counts are read first because they decide whether existing cities and batteries
    /// must be reset.
    /// </summary>
    public void ApplySettings(GameSettings settings, bool restartToTitle = false)
    {
        var oldCities = Settings.CityCount;
        var oldBatt = Settings.LauncherCount;
        Settings = settings.Clone();
        Settings.Clamp();
        var layoutChanged = Settings.CityCount != oldCities || Settings.LauncherCount != oldBatt;
        EnsureGroundCounts();
        ApplyGroundLayout();

        // Restart path: returns to the title screen with score, wave, bonus credit, entities and
        // ground all reset, and skips the in-play ammo cap below.
        if (restartToTitle)
        {
            Score = 0;
            Wave = 1;
            BonusCities = 0;
            _lastBonusThreshold = 0;
            Phase = GamePhase.Title;
            StatusMessage = "MISSILE COMMAND";
            ClearEntities();
            ResetCitiesAndBatteries();
            // Crosshair goes to the field centre, at Y 80 or 40% of the ground height, whichever
            // is higher up; with GroundY 200 both give 80.
            Crosshair = new Vector2(FieldWidth / 2f, Math.Min(80f, GroundY * 0.4f));
            StateChanged?.Invoke();
            return;
        }

        // A changed city or launcher count, or a change made outside play, restores every city and
        // refills every battery; mid-game a same-layout change keeps the current damage.
        if (layoutChanged || Phase is GamePhase.Title or GamePhase.GameOver)
            ResetCitiesAndBatteries();

        else
        {
            // Re-apply ammo cap if settings changed while playing.
            foreach (var b in _batteries)
            {
                // Only lowers ammo; batteries below the new cap are not topped up until the next
                // wave starts.
                if (b.MissilesRemaining > AbmsPerBattery)
                    b.MissilesRemaining = AbmsPerBattery;
            }
        }

        StateChanged?.Invoke();
    }

    /// <summary>
    /// Called whenever the game view's pixel size changes. Sizes the logical playfield to the view
    /// aspect ratio (keeping at least the classic width and height) and preserves entity positions
    /// across the rescale. The ground sits at the classic 200/231 of <see cref="FieldHeight"/>.
    /// </summary>
    public void SetViewport(float pixelWidth, float pixelHeight)
    {
        // Sizes under 16 pixels in either direction leave the field unchanged.
        if (pixelWidth < 16f || pixelHeight < 16f)
            return;

        float viewAspect = pixelWidth / pixelHeight;
        const float refAspect = ClassicFieldWidth / ClassicFieldHeight;

        float newW, newH;
        // Wider than classic keeps the height at 231 and widens the field, e.g. 1920×1080 (aspect
        // 1.778) gives about 410.7×231; taller keeps the width at 256 and deepens it, e.g.
        // 1080×1920 gives about 256×455.1.
        if (viewAspect >= refAspect)
        {
            newH = ClassicFieldHeight;
            newW = ClassicFieldHeight * viewAspect;
        }
        else
        {
            newW = ClassicFieldWidth;
            newH = ClassicFieldWidth / viewAspect;
        }

        // Changes under a quarter unit are ignored, so repeated resize calls with the same aspect
        // do not rescale entities.
        if (Math.Abs(newW - FieldWidth) < 0.25f && Math.Abs(newH - FieldHeight) < 0.25f)
            return;

        float oldW = FieldWidth, oldH = FieldHeight;
        FieldWidth = newW;
        FieldHeight = newH;
        // The ground keeps its classic 200/231 proportion; e.g. a 231-high field puts it at 200,
        // a 300-high field at about 259.7.
        GroundY = FieldHeight * (ClassicGroundY / ClassicFieldHeight);
        CrosshairMinY = CrosshairTopPad;

        // Re-layout cities/batteries before remapping entities so their positions are the new
        // design positions, not stale ones scaled onto them.
        ApplyGroundLayout();
        // Positions are scaled by the width and height ratios independently, so paths stretch with
        // the field.
        RemapActiveEntities(oldW, oldH, newW, newH);

        // The crosshair is scaled by the same ratios, then clamped back into the allowed aim area.
        Crosshair = new Vector2(
            Math.Clamp(Crosshair.X * (newW / oldW), CrosshairMinY, FieldWidth - CrosshairTopPad),
            Math.Clamp(Crosshair.Y * (newH / oldH), CrosshairMinY, GroundY - CrosshairTopPad));
    }

    /// <summary>
    /// Matches the city and battery lists to the configured counts, adding or removing only at the
    /// end, then renumbers batteries so each Index equals its list position, which FireAt copies
    /// into Abm.BatteryIndex.
    /// </summary>
    private void EnsureGroundCounts()
    {
        int cCount = Settings.CityCount;
        int bCount = Settings.LauncherCount;

        while (_cities.Count < cCount) _cities.Add(new City());
        while (_cities.Count > cCount) _cities.RemoveAt(_cities.Count - 1);

        while (_batteries.Count < bCount)
            _batteries.Add(new MissileBattery { Index = _batteries.Count });
        while (_batteries.Count > bCount) _batteries.RemoveAt(_batteries.Count - 1);

        for (var i = 0; i < _batteries.Count; i++)
            _batteries[i].Index = i;
    }

    /// <summary>
    /// Places cities and batteries on the ground line in cCount + bCount evenly spaced slots,
    /// batteries in the notch slots and cities filling the rest in list order. Example: 6 cities
    /// and 3 batteries on a 256-wide field give 9 slots, margin 12.8, usable width 230.4 and slot
    /// centres every 25.6 units starting at 25.6; the notches fall on slots 0, 4 and 8.
    /// </summary>
    private void ApplyGroundLayout()
    {
        int cCount = _cities.Count;
        int bCount = _batteries.Count;
        int slotCount = cCount + bCount;
        // With no cities and no batteries there is nothing to place.
        if (slotCount <= 0) return;

        // Margin is 5% of the width on each side, but at least 10 units.
        float margin = Math.Max(10f, FieldWidth * 0.05f);
        float usableW = Math.Max(1f, FieldWidth - 2f * margin);

        // Evenly spread slotCount positions across the field.
        var slotX = new float[slotCount];
        for (var i = 0; i < slotCount; i++)
            slotX[i] = margin + (i + 0.5f) / slotCount * usableW;

        // Distribute battery notches evenly across all slots (classic: first = left well,
        // last = right well, middle = center; intermediate notches spread between them).
        var notchSet = new HashSet<int>();
        // A single battery takes the middle slot, e.g. slot 3 of 7.
        if (bCount == 1)
        {
            notchSet.Add(slotCount / 2);
        }
        else
        {
            for (var j = 0; j < bCount; j++)
            {
                // Spreads notches from slot 0 to the last slot; Math.Round rounds halves to even
                // by default, and 4 batteries in 9 slots give 0, 3, 5 and 8. A taken slot moves to
                // the next free one, wrapping to 0 past the end.
                int idx = (int)Math.Round(j * (slotCount - 1.0) / (bCount - 1));
                while (!notchSet.Add(idx)) idx = (idx + 1) % slotCount; // collision guard
            }
        }

        // Sorted so notch order matches battery list order, which the slot loop relies on when it
        // compares notches[battIdx] with the current slot.
        var notches = notchSet.OrderBy(i => i).ToArray();
        // Middle battery by index, rounding down: with 3 batteries battery 1 is the centre, with 2
        // or 1 it is battery 0.
        int centerBatt = (bCount - 1) / 2;

        int cityIdx = 0, battIdx = 0;
        for (var si = 0; si < slotCount; si++)
        {
            if (battIdx < notches.Length && notches[battIdx] == si)
            {
                var b = _batteries[battIdx];
                b.Position = new Vector2(slotX[si], GroundY);
                b.IsCenter = battIdx == centerBatt;
                // Centre battery launches at 7 and side ones at 3 classic units per frame; FireAt
                // multiplies by 60 to get units per second.
                b.BaseSpeed = b.IsCenter ? 7f : 3f;
                battIdx++;
            }
            else if (cityIdx < cCount)
            {
                _cities[cityIdx].Position = new Vector2(slotX[si], GroundY);
                cityIdx++;
            }
        }

        // Visual scale factor: smaller when there are more features per unit width.
        float scale = Math.Clamp(usableW / slotCount / 20f, 0.4f, 1.15f);
        foreach (var c in _cities) c.DrawScale = scale;
        foreach (var b in _batteries) b.DrawScale = scale;
    }

    /// <summary>
    /// Scales active interceptors, warheads, fliers, explosions and contrail remnants by the
    /// field's width and height ratios, then recomputes each moving object's velocity toward its
    /// mapped target at unchanged speed, since a stretched path no longer matches the old
    /// direction.
    /// </summary>
    private void RemapActiveEntities(float oldW, float oldH, float newW, float newH)
    {
        // Guards the division below against a previous field size under one unit.
        if (oldW < 1f || oldH < 1f)
            return;

        float sx = newW / oldW;
        float sy = newH / oldH;
        Vector2 Map(Vector2 p) => new(p.X * sx, p.Y * sy);

        foreach (var abm in _abms)
        {
            if (!abm.Active)
                continue;
            abm.Position = Map(abm.Position);
            abm.Target = Map(abm.Target);
            var dir = (abm.Target - abm.Position).Normalized();
            // A zero-length direction, when already at the target, defaults to straight up for
            // interceptors.
            if (dir.Length < 0.01f)
                dir = new Vector2(0f, -1f);
            abm.Velocity = dir * abm.Speed;
        }

        foreach (var enemy in _enemies)
        {
            if (!enemy.Active)
                continue;
            enemy.Position = Map(enemy.Position);
            // Origin is remapped too so contrail tails computed from it stay on the missile's
            // path.
            enemy.Origin = Map(enemy.Origin);
            enemy.Target = Map(enemy.Target);
            enemy.Velocity = ComputeVelocity(enemy.Position, enemy.Target, enemy.Speed);
        }

        foreach (var flier in _fliers)
        {
            if (!flier.Active)
                continue;
            flier.Position = Map(flier.Position);
            // Fliers fly level at Altitude, so it must follow the remapped Y or the next
            // UpdateFliers would snap them back.
            flier.Altitude = flier.Position.Y;
        }

        foreach (var ex in _explosions)
        {
            if (!ex.Active)
                continue;
            ex.Position = Map(ex.Position);
        }

        foreach (var remnant in _contrailRemnants)
        {
            if (!remnant.Active)
                continue;
            remnant.Head = Map(remnant.Head);
            remnant.Tail = Map(remnant.Tail);
        }
    }

    /// <summary>
    /// Returns to the title screen with a fresh score and ground; unlike StartGame it starts no
    /// wave.
    /// </summary>
    public void NewGame()
    {
        Score = 0;
        Wave = 1;
        BonusCities = 0;
        _lastBonusThreshold = 0;
        Phase = GamePhase.Title;
        StatusMessage = "MISSILE COMMAND";
        ResetCitiesAndBatteries();
        ClearEntities();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Only acts from Title or GameOver; mid-game calls do nothing. BeginWave moves the phase to
    /// Playing.
    /// </summary>
    public void StartGame()
    {
        if (Phase is not (GamePhase.Title or GamePhase.GameOver))
            return;
        Score = 0;
        Wave = 1;
        BonusCities = 0;
        _lastBonusThreshold = 0;
        ResetCitiesAndBatteries();
        ClearEntities();
        BeginWave();
        SoundRequested?.Invoke("start_wave");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Revives all cities and rebuilds and refills all batteries; banked bonus credit is reset by
    /// callers, not here.
    /// </summary>
    private void ResetCitiesAndBatteries()
    {
        foreach (var city in _cities)
        {
            city.Alive = true;
            city.FlashTimer = 0f;
        }

        foreach (var battery in _batteries)
        {
            battery.MissilesRemaining = AbmsPerBattery;
            battery.Destroyed = false;
        }
    }

    /// <summary>
    /// Also zeroes the per-wave city loss count that PickTarget reads.
    /// </summary>
    private void ClearEntities()
    {
        _abms.Clear();
        _enemies.Clear();
        _fliers.Clear();
        _explosions.Clear();
        _contrailRemnants.Clear();
        CitiesDestroyedThisWave = 0;
    }

    /// <summary>
    /// Both axes are clamped so the crosshair stays CrosshairTopPad inside the side edges and above
    /// the ground.
    /// </summary>
    public void SetCrosshair(Vector2 position)
    {
        var x = Math.Clamp(position.X, CrosshairTopPad, FieldWidth - CrosshairTopPad);
        var y = Math.Clamp(position.Y, CrosshairMinY, GroundY - CrosshairTopPad);
        Crosshair = new Vector2(x, y);
    }

    /// <summary>
    /// Picks the nearest battery that still has missiles; side batteries carry a 30-unit
    /// distance penalty so the center battery is preferred.
    /// </summary>
    private MissileBattery? SelectBattery(Vector2 target)
    {
        // Ties keep the earlier battery in list order because only a strictly lower score replaces
        // the best. Example: the centre battery 60 units away scores 60 and a side battery 40 away
        // scores 70, so the centre battery fires. Returns null when every battery is destroyed or
        // empty.
        MissileBattery? best = null;
        float bestScore = float.MaxValue;
        foreach (var battery in _batteries)
        {
            if (battery.Destroyed || battery.MissilesRemaining <= 0) continue;
            float cost = Vector2.Distance(battery.Position, target);
            float bias = battery.IsCenter ? 0f : 30f;
            float score = cost + bias;
            if (score < bestScore) { bestScore = score; best = battery; }
        }
        return best;
    }

    /// <summary>
    /// Launches one interceptor toward the clamped target during play. The crosshair moves to the
    /// target even when the shot is refused; a refusal, from too many interceptors in flight or no
    /// usable battery, plays a refusal sound and sets FlashTimer instead.
    /// </summary>
    public void FireAt(Vector2 target)
    {
        if (Phase != GamePhase.Playing)
            return;
        var adjusted = new Vector2(
            Math.Clamp(target.X, CrosshairTopPad, FieldWidth - CrosshairTopPad),
            Math.Clamp(target.Y, CrosshairMinY, GroundY - CrosshairTopPad));
        Crosshair = adjusted;

        if (_abms.Count(a => a.Active) >= MaxAbmInFlight)
        {
            SoundRequested?.Invoke("cant_fire");
            FlashTimer = 0.2f;
            return;
        }

        var battery = SelectBattery(adjusted);
        if (battery is null)
        {
            SoundRequested?.Invoke("cant_fire");
            FlashTimer = 0.2f;
            return;
        }

        // Ammo is spent only after both refusal checks have passed.
        battery.MissilesRemaining--;

        // At LaunchSpeed 1 the centre battery flies 7 × 60 = 420 units per second and side
        // batteries 180.
        float speed = battery.BaseSpeed * 60f * Settings.LaunchSpeed;
        var dir = (adjusted - battery.Position).Normalized();
        // Fallback points straight up if the direction has no length.
        if (dir.Length < 0.01f) dir = new Vector2(0, -1);

        _abms.Add(new Abm
        {
            Position = battery.Position,
            Target = adjusted,
            Velocity = dir * speed,
            BatteryIndex = battery.Index,
            Speed = speed,
        });
        SoundRequested?.Invoke("launch");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Advances the simulation by dt seconds; the phase decides which parts run. In play everything
    /// moves first, explosions age and expired ones are dropped, collisions then test current
    /// positions against surviving blasts, and only after that do spawning and the wave-end test
    /// run, so a warhead destroyed this frame no longer counts as active.
    /// </summary>
    public void Update(float dt)
    {
        TitlePulse += dt;
        if (FlashTimer > 0f) FlashTimer -= dt;

        switch (Phase)
        {
            case GamePhase.Title:
                break;
            case GamePhase.WaveBonus:
                UpdateWaveBonus(dt);
                break;
            case GamePhase.GameOver:
                // During GameOver existing blasts and trails play out, but nothing moves, collides
                // or spawns.
                _gameOverTimer += dt;
                UpdateExplosions(dt);
                UpdateContrailRemnants(dt);
                break;
            // Any other phase, including Playing, runs the full simulation.
            default:
                UpdateAbms(dt);
                UpdateEnemies(dt);
                UpdateFliers(dt);
                UpdateExplosions(dt);
                UpdateContrailRemnants(dt);
                UpdateCollisions();
                UpdateSpawning(dt);
                CheckWaveEnd();
                // City flash timers only count down during play.
                foreach (var c in _cities)
                    if (c.FlashTimer > 0) c.FlashTimer -= dt;
                break;
        }
    }

    /// <summary>
    /// Seconds spent in GameOver; reset by TriggerGameOver.
    /// </summary>
    private float _gameOverTimer;

    /// <summary>
    /// Counts down the pause between waves while blasts and trails finish, then advances Wave and
    /// starts it.
    /// </summary>
    private void UpdateWaveBonus(float dt)
    {
        WaveBonusTimer -= dt;
        UpdateExplosions(dt);
        UpdateContrailRemnants(dt);
        if (WaveBonusTimer <= 0f)
        {
            Wave++;
            BeginWave();
        }
    }

    /// <summary>
    /// Starts the current Wave: banked bonus cities fill empty slots first, and if still no city
    /// stands the game ends instead. Otherwise batteries are rebuilt and refilled and the spawn
    /// budgets are derived from the wave number.
    /// </summary>
    private void BeginWave()
    {
        PlaceBankedBonusCities();
        // No city left even after placing banked bonus cities: the game is over.
        if (AllCitiesLost())
        {
            TriggerGameOver();
            return;
        }

        Phase = GamePhase.Playing;
        CitiesDestroyedThisWave = 0;
        // A battery lost in a wave is rebuilt for the next one, unlike a city.
        foreach (var b in _batteries)
        {
            b.Destroyed = false;
            b.MissilesRemaining = AbmsPerBattery;
        }

        // Ordinary warheads: wave 1 gives 10, wave 5 gives 18.
        _waveMissilesRemaining = 8 + Wave * 2;
        // Smart bombs start at wave 6: 2 at wave 6, 3 at wave 7, capped at 12 from wave 16.
        _waveSmartBombsRemaining = Wave >= 6 ? Math.Min(12, 2 + (Wave - 6)) : 0;
        // Fliers start at wave 2: 1 at wave 2, 2 at waves 3–5, capped at 6 from wave 15.
        _waveFlierSpawnsRemaining = Wave >= 2 ? Math.Min(6, 1 + Wave / 3) : 0;
        // First warhead may spawn after half a second, first flier after two.
        _spawnCooldown = 0.5f;
        _flierSpawnCooldown = 2.0f;
        _highestEnemyY = 0f;
        StatusMessage = $"WAVE {Wave}";
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Spawns at most one flier and one warhead or smart bomb per frame from the wave budgets; when
    /// no city stands it shuts the budgets down instead.
    /// </summary>
    private void UpdateSpawning(float dt)
    {
        if (AllCitiesLost())
        {
            BeginLastCityCollapse();
            return;
        }

        _spawnCooldown -= dt;
        _flierSpawnCooldown -= dt;

        if (_flierSpawnCooldown <= 0f && _waveFlierSpawnsRemaining > 0)
        {
            // A flier spawns only while none is active; until then the cooldown stays expired and
            // the check repeats each frame.
            if (!_fliers.Any(f => f.Active))
            {
                SpawnFlier();
                _waveFlierSpawnsRemaining--;
                _flierSpawnCooldown = 4f + (float)_rng.NextDouble() * 4f;
            }
        }

        // Cutoff rises with the wave: with GroundY 200, wave 1 gives 192 and wave 10 gives 120,
        // never less than 45. New drops wait while any warhead is lower than this line.
        float maxY = Math.Max(45f, GroundY - Wave * 8f);
        bool canDrop = _highestEnemyY <= maxY;
        var active = ActiveEnemyCount();
        // Fliers count toward the on-screen cap of 8.
        if (!canDrop || _spawnCooldown > 0f || active >= MaxEnemyOnScreen)
            return;
        if (_waveMissilesRemaining <= 0 && _waveSmartBombsRemaining <= 0)
            return;

        // Once the ordinary missiles are used up, the remaining smart bombs are forced out.
        bool forceSmart = _waveMissilesRemaining <= 0 && _waveSmartBombsRemaining > 0;
        // Otherwise a smart bomb is chosen with probability 0.15 + 0.01 × Wave, e.g. 21% at wave
        // 6.
        if (_waveSmartBombsRemaining > 0 && (forceSmart || _rng.NextDouble() < 0.15 + Wave * 0.01))
        {
            SpawnSmartBomb();
            _waveSmartBombsRemaining--;
            // Smart bombs wait 0.4–1.0 s before the next spawn, ordinary warheads 0.25–0.75 s.
            _spawnCooldown = 0.4f + (float)_rng.NextDouble() * 0.6f;
        }
        else if (_waveMissilesRemaining > 0)
        {
            SpawnIcbm();
            _waveMissilesRemaining--;
            _spawnCooldown = 0.25f + (float)_rng.NextDouble() * 0.5f;
        }
    }

    /// <summary>
    /// Counts fliers as well as missiles, so a flier takes one of the MaxEnemyOnScreen places.
    /// </summary>
    private int ActiveEnemyCount() =>
        _enemies.Count(e => e.Active) + _fliers.Count(f => f.Active);

    private int TotalAbmRemaining()
    {
        int total = 0;
        foreach (var b in _batteries)
            total += b.MissilesRemaining;
        return total;
    }

    /// <summary>
    /// Speed is set so a warhead would cover the drop height in fallSeconds: wave 1 gives 13.3 s,
    /// about 14.3 units per second with GroundY 200 and BombSpeed 1, and the time floors at 4.5 s
    /// from wave 14. Slanted paths take longer because the speed is along the path.
    /// </summary>
    private float GetIcbmSpeed()
    {
        float fallSeconds = Math.Max(4.5f, 14f - Wave * 0.7f);
        return (GroundY - 10f) / fallSeconds * Settings.BombSpeed;
    }

    private void SpawnIcbm()
    {
        // Start X lies at least 20 units from each side edge, at Y 8 just inside the top.
        float x = 20f + (float)_rng.NextDouble() * (FieldWidth - 40f);
        var target = PickTarget();
        var start = new Vector2(x, 8f);
        float speed = GetIcbmSpeed();
        // From wave 2 about 35% of these may split into MIRVs on the way down.
        _enemies.Add(new EnemyMissile
        {
            Position = start,
            Origin = start,
            Target = target,
            Velocity = ComputeVelocity(start, target, speed),
            Kind = EnemyKind.Icbm,
            Speed = speed,
            CanSplit = Wave >= 2 && _rng.NextDouble() < 0.35,
        });
    }

    private void SpawnSmartBomb()
    {
        float x = 20f + (float)_rng.NextDouble() * (FieldWidth - 40f);
        var target = PickTarget();
        var start = new Vector2(x, 8f);
        // Smart bombs are 5% faster than ordinary warheads of the same wave.
        float speed = GetIcbmSpeed() * 1.05f;
        _enemies.Add(new EnemyMissile
        {
            Position = start,
            Origin = start,
            Target = target,
            Velocity = ComputeVelocity(start, target, speed),
            Kind = EnemyKind.SmartBomb,
            Speed = speed,
        });
    }

    /// <summary>
    /// Launches a bomber (55%) or satellite from 15 units outside a random side edge at an altitude
    /// that drops with the wave, e.g. 60–90 at wave 2 and 140–170 from wave 18; the sign of Speed
    /// carries the direction.
    /// </summary>
    private void SpawnFlier()
    {
        bool bomber = _rng.NextDouble() < 0.55;
        float y = 50f + Math.Min(90f, Wave * 5f) + (float)_rng.NextDouble() * 30f;
        bool fromLeft = _rng.NextDouble() < 0.5;
        _fliers.Add(new Flier
        {
            Position = new Vector2(fromLeft ? -15f : FieldWidth + 15f, y),
            Speed = (bomber ? 18f : 22f) * (fromLeft ? 1 : -1),
            MovingRight = fromLeft,
            Kind = bomber ? EnemyKind.Bomber : EnemyKind.Satellite,
            Altitude = y,
            FireCooldown = 1.5f,
        });
    }

    /// <summary>
    /// Chooses uniformly among live cities and intact batteries; after two city losses this wave it
    /// keeps only candidates within 1 unit in X of a live city, which leaves out batteries. With
    /// nothing left it aims at the ground centre.
    /// </summary>
    private Vector2 PickTarget()
    {
        var candidates = new List<Vector2>();
        foreach (var c in _cities.Where(c => c.Alive))
            candidates.Add(c.Position);
        foreach (var b in _batteries.Where(b => !b.Destroyed))
            candidates.Add(b.Position);
        if (candidates.Count == 0)
            return new Vector2(FieldWidth / 2f, GroundY);
        // After two city losses this wave, prefer the cities still standing.
        if (CitiesDestroyedThisWave >= 2)
        {
            var soft = candidates.Where(t => _cities.Any(c => c.Alive && Math.Abs(c.Position.X - t.X) < 1)).ToList();
            if (soft.Count > 0)
                return soft[_rng.Next(soft.Count)];
        }
        return candidates[_rng.Next(candidates.Count)];
    }

    /// <summary>
    /// Fallback when start and target coincide is straight down, the way enemies travel.
    /// </summary>
    private static Vector2 ComputeVelocity(Vector2 start, Vector2 target, float speed)
    {
        var dir = (target - start).Normalized();
        if (dir.Length < 0.01f)
            dir = new Vector2(0, 1);
        return dir * speed;
    }

    /// <summary>
    /// Moves interceptors in straight lines and detonates each at its target point, not its current
    /// position, once within 6 units or at or above the target's height, so an overshoot in a long
    /// frame still bursts at the aimed spot. Blast radius is 26 × BlastRadius.
    /// </summary>
    private void UpdateAbms(float dt)
    {
        foreach (var abm in _abms)
        {
            if (!abm.Active) continue;
            abm.Position += abm.Velocity * dt;
            if (Vector2.Distance(abm.Position, abm.Target) < 6f || abm.Position.Y <= abm.Target.Y)
            {
                abm.Active = false;
                CreateExplosion(abm.Target, ExplosionMaxRadius * Settings.BlastRadius);
            }
        }

        _abms.RemoveAll(a => !a.Active);
        if (_abms.Count > MaxAbmsStored)
            _abms.RemoveRange(0, _abms.Count - MaxAbmsStored);
    }

    /// <summary>
    /// Moves warheads, records the lowest one for spawn gating, flags MIRV splits and handles
    /// ground impacts. Splits are collected and applied after the loop so children added to the
    /// list are not moved or split in the frame they appear.
    /// </summary>
    private void UpdateEnemies(float dt)
    {
        _highestEnemyY = 0f;
        List<EnemyMissile>? mirvsToSplit = null;
        for (var i = 0; i < _enemies.Count; i++)
        {
            var enemy = _enemies[i];
            if (!enemy.Active) continue;

            if (enemy.Kind == EnemyKind.SmartBomb)
                UpdateSmartBomb(enemy, dt);
            else
                enemy.Position += enemy.Velocity * dt;

            _highestEnemyY = Math.Max(_highestEnemyY, enemy.Position.Y);
            // Cycles 0–7 once per frame, so its rate follows the frame rate, not dt.
            enemy.FlashPhase = (enemy.FlashPhase + 1) % 8;

            // Splitting is allowed only while the warhead is between Y 70 and 130, and HasSplit
            // stops a second split.
            if (!enemy.HasSplit && enemy.CanSplit && enemy.Position.Y is > 70f and < 130f)
            {
                mirvsToSplit ??= new List<EnemyMissile>();
                mirvsToSplit.Add(enemy);
            }

            // Impact counts once within 2 units of the target height; a smart bomb clamped to
            // GroundY − 2 still reaches this, because targets sit at GroundY.
            if (enemy.Position.Y >= enemy.Target.Y - 2f)
                EnemyReachedTarget(enemy);
        }

        if (mirvsToSplit is not null)
        {
            foreach (var parent in mirvsToSplit)
                TrySplitMirv(parent);
        }

        // This removal also clears warheads deactivated by the previous frame's collisions.
        _enemies.RemoveAll(e => !e.Active);
        if (_enemies.Count > MaxEnemiesStored)
            _enemies.RemoveRange(0, _enemies.Count - MaxEnemiesStored);
    }

    /// <summary>
    /// Steers a smart bomb toward its target while pushing it away from each growing player blast
    /// nearby. At avoidance level 1 the multiplier is 0.4 (margin 4.8, push 32); at level 10 it is
    /// 1.0 (margin 12, push 80). The combined vector is rescaled to the bomb's speed, so avoidance
    /// bends its path without changing its speed.
    /// </summary>
    private void UpdateSmartBomb(EnemyMissile enemy, float dt)
    {
        var avoid = Vector2.Zero;
        int level = Math.Clamp(Settings.SmartBombAvoidance, 1, 10);
        float avoidMul = (4f + (level - 1) * (6f / 9f)) / 10f;
        float avoidMargin = BaseEnemyContrailLength * avoidMul;
        float avoidStrength = 80f * avoidMul;

        // Nuclear ground blasts are skipped since UpdateCollisions never lets them destroy
        // anything.
        foreach (var ex in _explosions.Where(e => e.Active && !e.IsNuclear))
        {
            float r = ex.CurrentRadius;
            if (r < 2f) continue;
            float d = Vector2.Distance(enemy.Position, ex.Position);
            if (d < r + avoidMargin)
            {
                var away = (enemy.Position - ex.Position).Normalized();
                avoid += away * avoidStrength;
            }
        }

        var toTarget = (enemy.Target - enemy.Position).Normalized();
        var desired = toTarget * enemy.Speed + avoid;
        // If target pull and pushes cancel out, the near-zero vector is kept and the bomb almost
        // stops for this frame.
        if (desired.Length > 0.01f) desired = desired.Normalized() * enemy.Speed;
        enemy.Velocity = desired;
        enemy.Position += desired * dt;
        // Keeps the bomb inside the field and at least 2 units above the ground.
        enemy.Position = new Vector2(
            Math.Clamp(enemy.Position.X, 2f, FieldWidth - 2f),
            Math.Clamp(enemy.Position.Y, 2f, GroundY - 2f));
    }

    /// <summary>
    /// Adds 2 or 3 faster MIRV children at the parent's position toward fresh targets while the
    /// parent keeps flying, stopping early at the on-screen cap; children do not use the wave
    /// budget. If the cap is already full the parent stays unsplit and retries next frame while in
    /// the split band.
    /// </summary>
    private void TrySplitMirv(EnemyMissile parent)
    {
        if (ActiveEnemyCount() >= MaxEnemyOnScreen)
            return;

        parent.HasSplit = true;
        int count = _rng.Next(2, 4);
        for (var i = 0; i < count && ActiveEnemyCount() < MaxEnemyOnScreen; i++)
        {
            var target = PickTarget();
            float speed = parent.Speed * 1.1f;
            _enemies.Add(new EnemyMissile
            {
                Position = parent.Position,
                Origin = parent.Position,
                Target = target,
                Velocity = ComputeVelocity(parent.Position, target, speed),
                Kind = EnemyKind.Mirv,
                Speed = speed,
            });
        }
    }

    /// <summary>
    /// Leaves a long-lived contrail, deactivates the warhead and sets off a nuclear blast at ground
    /// level. Damage is decided by the target's X, not the impact point: the first live city within
    /// 18 units is destroyed, otherwise the first intact battery within 18, and at most one is hit.
    /// </summary>
    private void EnemyReachedTarget(EnemyMissile enemy)
    {
        SpawnContrailRemnant(enemy, nuclearExplosion: true);
        enemy.Active = false;
        var impact = new Vector2(enemy.Position.X, Math.Min(enemy.Position.Y, GroundY));
        // CreateExplosion raises nuclear radii to at least 28, so this 24 becomes 28.
        CreateExplosion(impact, 24f, nuclear: true);

        foreach (var city in _cities)
        {
            if (!city.Alive) continue;
            if (Math.Abs(city.Position.X - enemy.Target.X) < 18f)
            {
                DestroyCity(city);
                return;
            }
        }

        foreach (var battery in _batteries)
        {
            if (battery.Destroyed) continue;
            if (Math.Abs(battery.Position.X - enemy.Target.X) < 18f)
            {
                battery.Destroyed = true;
                return;
            }
        }
    }

    /// <summary>
    /// A banked bonus city is placed at once into the first dead slot, which can be the city just
    /// lost; only without one can a total loss stop further spawns.
    /// </summary>
    private void DestroyCity(City city)
    {
        if (!city.Alive) return;
        city.Alive = false;
        city.FlashTimer = 1f;
        CitiesDestroyedThisWave++;

        if (TryPlaceOneBonusCity())
            return;

        if (AllCitiesLost())
            BeginLastCityCollapse();
    }

    /// <summary>
    /// False when there are no cities at all, so an empty layout never ends the game by itself.
    /// </summary>
    private bool AllCitiesLost() => _cities.Count > 0 && _cities.All(c => !c.Alive);

    /// <summary>
    /// Spends one banked bonus city to revive the first destroyed city in list order; false if none
    /// is banked or none is dead.
    /// </summary>
    private bool TryPlaceOneBonusCity()
    {
        if (BonusCities <= 0) return false;
        var slot = _cities.FirstOrDefault(c => !c.Alive);
        if (slot is null) return false;
        BonusCities--;
        slot.Alive = true;
        slot.FlashTimer = 0.5f;
        SoundRequested?.Invoke("bonus_city");
        return true;
    }

    private void PlaceBankedBonusCities()
    {
        while (TryPlaceOneBonusCity())
        {
        }
    }

    /// <summary>
    /// Zeroes the spawn budgets and removes fliers; warheads already falling keep going, and
    /// CheckWaveEnd waits for them.
    /// </summary>
    private void BeginLastCityCollapse()
    {
        _waveMissilesRemaining = 0;
        _waveSmartBombsRemaining = 0;
        _waveFlierSpawnsRemaining = 0;
        foreach (var f in _fliers)
            f.Active = false;
        _fliers.RemoveAll(f => !f.Active);
    }

    /// <summary>
    /// Flies fliers level and lets them drop warheads toward picked targets. Each drop comes out of
    /// the wave's ordinary missile budget, so fliers only fire while that budget lasts.
    /// </summary>
    private void UpdateFliers(float dt)
    {
        foreach (var flier in _fliers)
        {
            if (!flier.Active) continue;
            flier.Position = new Vector2(flier.Position.X + flier.Speed * dt, flier.Altitude);
            flier.FireCooldown -= dt;

            if (flier.FireCooldown <= 0f && ActiveEnemyCount() < MaxEnemyOnScreen &&
                _waveMissilesRemaining > 0)
            {
                // Random.Next's upper bound is exclusive: waves 1–7 drop 1, waves 8–11 drop 1–2,
                // and wave 12 onward drop 1–3.
                int drops = _rng.Next(1, Math.Min(4, 1 + Wave / 4));
                for (var i = 0; i < drops && ActiveEnemyCount() < MaxEnemyOnScreen; i++)
                {
                    var target = PickTarget();
                    var start = flier.Position;
                    // Flier drops are 20% faster than ordinary warheads.
                    float speed = GetIcbmSpeed() * 1.2f;
                    _enemies.Add(new EnemyMissile
                    {
                        Position = start,
                        Origin = start,
                        Target = target,
                        Velocity = ComputeVelocity(start, target, speed),
                        Kind = EnemyKind.Icbm,
                        Speed = speed,
                    });
                    _waveMissilesRemaining--;
                }

                flier.MissilesDropped++;
                // Next volley comes 1.2–2.2 s later.
                flier.FireCooldown = 1.2f + (float)_rng.NextDouble();
            }

            // Despawns 30 units past either edge, beyond its 15-unit entry point.
            if (flier.Position.X < -30f || flier.Position.X > FieldWidth + 30f)
                flier.Active = false;
        }

        _fliers.RemoveAll(e => !e.Active);
    }

    /// <summary>
    /// Adds a blast, evicting one first when the pool is full: the first inactive blast or one
    /// older than 1.2 s, else the oldest entry. Nuclear blasts get a radius of at least 28.
    /// </summary>
    private void CreateExplosion(Vector2 position, float maxRadius = ExplosionMaxRadius, bool nuclear = false)
    {
        if (_explosions.Count >= MaxExplosions)
        {
            // Recycle an expired or old blast first; otherwise drop the first pool entry.
            int recycleIndex = _explosions.FindIndex(e => !e.Active || e.Age > 1.2f);
            if (recycleIndex >= 0)
                _explosions.RemoveAt(recycleIndex);
            else if (_explosions.Count > 0)
                _explosions.RemoveAt(0);
        }

        _explosions.Add(new Explosion
        {
            Position = position,
            MaxRadius = nuclear ? Math.Max(maxRadius, 28f) : maxRadius,
            IsNuclear = nuclear,
        });
        SoundRequested?.Invoke(nuclear ? "explosion_nuke" : "explosion");
    }

    /// <summary>
    /// Ages every blast and drops those past their lifetime.
    /// </summary>
    private void UpdateExplosions(float dt)
    {
        foreach (var ex in _explosions)
        {
            ex.Age += dt;
            if (ex.Age > ex.Lifetime) ex.Active = false;
        }

        _explosions.RemoveAll(e => !e.Active);
    }

    /// <summary>
    /// Each active player blast of radius at least 2 destroys every active warhead and flier inside
    /// it; nuclear blasts hurt nothing. A target inside several blasts in one frame scores once
    /// because later checks filter on Active. Destroyed warheads stay in the list until the next
    /// UpdateEnemies.
    /// </summary>
    private void UpdateCollisions()
    {
        foreach (var ex in _explosions.Where(e => e.Active))
        {
            if (ex.IsNuclear) continue;
            float r = ex.CurrentRadius;
            if (r < 2f) continue;

            foreach (var enemy in _enemies.Where(e => e.Active))
            {
                if (Vector2.Distance(enemy.Position, ex.Position) <= r)
                {
                    SpawnContrailRemnant(enemy, nuclearExplosion: false);
                    enemy.Active = false;
                    AwardPoints(enemy.Kind);
                }
            }

            foreach (var flier in _fliers.Where(f => f.Active))
            {
                if (Vector2.Distance(flier.Position, ex.Position) <= r)
                {
                    flier.Active = false;
                    AwardPoints(flier.Kind);
                }
            }
        }
    }

    /// <summary>
    /// Example: a smart bomb at wave 5 (multiplier 3) is worth 375; ordinary and MIRV warheads fall
    /// to the 25 default.
    /// </summary>
    private void AwardPoints(EnemyKind kind)
    {
        var basePts = kind switch
        {
            EnemyKind.SmartBomb => 125,
            EnemyKind.Bomber => 100,
            EnemyKind.Satellite => 100,
            _ => 25,
        };
        Score += basePts * ScoreMultiplier;
        // No bonus city is earned once every city is lost.
        if (!AllCitiesLost())
            CheckBonusCity();
        if (Score > HighScore) HighScore = Score;
    }

    /// <summary>
    /// Loops so one large score jump can earn several cities, e.g. going from 9 900 to 20 100 earns
    /// two.
    /// </summary>
    private void CheckBonusCity()
    {
        while (Score - _lastBonusThreshold >= BonusCityInterval)
        {
            _lastBonusThreshold += BonusCityInterval;
            BonusCities++;
            SoundRequested?.Invoke("bonus_points");
        }

        // Place any banked bonus cities into destroyed slots.
        PlaceBankedBonusCities();
    }

    /// <summary>
    /// Ends the wave once everything budgeted has spawned and nothing hostile remains. After a
    /// total loss it waits only for the warheads still falling, then lets EndWave trigger game
    /// over.
    /// </summary>
    private void CheckWaveEnd()
    {
        if (AllCitiesLost())
        {
            BeginLastCityCollapse();

            if (_enemies.Any(e => e.Active))
                return;

            EndWave();
            return;
        }

        if (_waveMissilesRemaining > 0 || _waveSmartBombsRemaining > 0)
            return;
        if (_enemies.Any(e => e.Active))
            return;
        if (_fliers.Any(f => f.Active))
            return;
        if (_waveFlierSpawnsRemaining > 0)
            return;
        EndWave();
    }

    /// <summary>
    /// Scores the survivors, then either starts the WaveBonus pause or ends the game. Example: 20
    /// unfired interceptors and 4 cities at multiplier 2 add (100 + 400) × 2 = 1000. Ammo in
    /// destroyed batteries earns nothing.
    /// </summary>
    private void EndWave()
    {
        // Fill open slots with banked bonus cities before counting survivors.
        PlaceBankedBonusCities();
        int unfiredMissiles = _batteries.Where(b => !b.Destroyed).Sum(b => b.MissilesRemaining);
        int citiesLeft = _cities.Count(c => c.Alive);
        int bonus = unfiredMissiles * 5 + citiesLeft * 100;
        Score += bonus * ScoreMultiplier;
        if (!AllCitiesLost())
            CheckBonusCity();
        if (Score > HighScore) HighScore = Score;

        PlaceBankedBonusCities();

        if (AllCitiesLost())
        {
            TriggerGameOver();
            return;
        }

        Phase = GamePhase.WaveBonus;
        WaveBonusTimer = 2.5f;
        StatusMessage = $"WAVE {Wave} COMPLETE";
        SoundRequested?.Invoke("bonus_points");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Banked bonus cities are forfeited.
    /// </summary>
    private void TriggerGameOver()
    {
        Phase = GamePhase.GameOver;
        _gameOverTimer = 0f;
        BonusCities = 0;
        StatusMessage = "THE END";
        SoundRequested?.Invoke("game_over");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Enemy contrail length in world units, scaling linearly with the contrail setting (1–100).
    /// </summary>
    public float GetEnemyContrailLength()
    {
        // E.g. level 1 gives 12 units and 100 gives 1200.
        int level = Math.Clamp(Settings.ContrailLength, 1, 100);
        return BaseEnemyContrailLength * level;
    }

    /// <summary>
    /// Tail point of an enemy contrail of the given length, never reaching back past the missile's origin.
    /// </summary>
    public static Vector2 ComputeEnemyContrailTail(EnemyMissile enemy, float trailLength)
    {
        // Walks back trailLength along the current velocity, so for a steering smart bomb the tail
        // follows its present heading rather than its true path. Example: a 12-unit trail after 50
        // units of travel puts the tail 12 units behind; after only 8 units the tail is the
        // origin.
        var velocity = enemy.Velocity;
        float speed = velocity.Length;
        if (speed < 0.01f || trailLength <= 0f)
            return enemy.Position;

        var back = velocity * (-trailLength / speed);
        float travelled = (enemy.Position - enemy.Origin).Length;
        // A missile that has not moved yet, or whose trail is at least the distance travelled, has
        // its tail at the origin.
        if (travelled < 0.01f)
            return enemy.Origin;
        if (trailLength >= travelled)
            return enemy.Origin;
        return enemy.Position + back;
    }

    /// <summary>
    /// Freezes the trail at the moment a warhead dies so it stays on screen for its own lifetime.
    /// </summary>
    private void SpawnContrailRemnant(EnemyMissile enemy, bool nuclearExplosion)
    {
        float trailLength = GetEnemyContrailLength();
        var tail = ComputeEnemyContrailTail(enemy, trailLength);
        // Remnants from ground impacts linger longer.
        float lifetime = nuclearExplosion ? 3.4f : 2.1f;
        _contrailRemnants.Add(new EnemyContrailRemnant
        {
            Head = enemy.Position,
            Tail = tail,
            Kind = enemy.Kind,
            Lifetime = lifetime,
        });
    }

    /// <summary>
    /// Ages each remnant and removes it once its age reaches its lifetime.
    /// </summary>
    private void UpdateContrailRemnants(float dt)
    {
        foreach (var remnant in _contrailRemnants)
        {
            if (!remnant.Active) continue;
            remnant.Age += dt;
            if (remnant.Age >= remnant.Lifetime)
                remnant.Active = false;
        }

        _contrailRemnants.RemoveAll(t => !t.Active);
    }
}
