using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace MissileCommand.Game.Audio;

/// <summary>
/// Procedural SFX on Windows via WinRT MediaSource (byte[] → in-memory stream).
/// Per-sound MediaPlayer pools for polyphony (missile launch, ABM detonation, etc.).
/// </summary>
public sealed class SoundManager : IDisposable
{
    bool _initialized;
    bool _failed;
    bool _disposed;

    readonly Dictionary<string, DateTime> _lastPlayed = new(StringComparer.Ordinal);
    /// <summary>
    /// Throttle window for non-blast cues: a repeat within 40 ms is dropped.
    /// </summary>
    readonly TimeSpan _minInterval = TimeSpan.FromMilliseconds(40);
    readonly object _gate = new();

    public bool Enabled { get; set; } = true;

    const int PoolSize = 6;
    readonly Dictionary<string, List<MediaPlayer>> _pools = new(StringComparer.Ordinal);
    readonly Dictionary<string, byte[]> _wavBytes = new(StringComparer.Ordinal);

    static readonly string[] SoundNames =
    {
        "launch", "explosion", "explosion_nuke", "bonus_points",
        "bonus_city", "start_wave", "game_over", "cant_fire"
    };

    /// <summary>
    /// Synthesis and player setup run on a thread-pool task. Any exception marks the manager failed
    /// and frees what was built. Calling again after success, failure or dispose does nothing.
    /// </summary>
    public Task InitializeAsync()
    {
        if (_initialized || _failed || _disposed)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            // Dispose takes the same lock, so the pools are never cleared while they are built.
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                try
                {
                    InitCore();
                    _initialized = true;
                }
                catch
                {
                    _failed = true;
                    DisposePlayers();
                }
            }
        });
    }

    void InitCore()
    {
        foreach (var name in SoundNames)
        {
            var wav = ProceduralSoundGenerator.GenerateWav(name);
            _wavBytes[name] = wav;

            // the two blast sounds get larger pools since several of them can overlap
            var pool = name == "explosion" || name == "explosion_nuke" ? PoolSize : 3;
            var list = new List<MediaPlayer>(pool);
            for (var i = 0; i < pool; i++)
            {
                var mp = CreateWindowsPlayer(wav);
                if (mp is not null)
                {
                    list.Add(mp);
                }
            }
            // A cue with no working players is left out, and Play then ignores it.
            if (list.Count > 0)
            {
                _pools[name] = list;
            }
        }
    }

    /// <summary>
    /// Returns null on any failure, so one bad player does not abort init.
    /// </summary>
    static MediaPlayer? CreateWindowsPlayer(byte[] wav)
    {
        try
        {
            var player = new MediaPlayer
            {
                AudioCategory = MediaPlayerAudioCategory.GameEffects,
                IsLoopingEnabled = false,
                Volume = 1.0
            };

            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(wav);
                writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                writer.FlushAsync().AsTask().GetAwaiter().GetResult();
                // Detaching keeps the stream open when the writer is disposed.
                writer.DetachStream();
            }

            // Writing leaves the position at the end, so rewind before handing the stream to
            // MediaSource.
            stream.Seek(0);
            player.Source = Windows.Media.Core.MediaSource.CreateFromStream(stream, "audio/wav");
            return player;
        }
        catch
        {
            return null;
        }
    }

    public void Play(string soundType)
    {
        if (!Enabled || !_initialized || _failed || _disposed || string.IsNullOrEmpty(soundType))
        {
            return;
        }

        // the two heavyweight blasts bypass the throttle so several can overlap;
        // they only take an idle player from the pool instead of cutting one short
        var isBlast = soundType == "explosion" || soundType == "explosion_nuke";
        if (!isBlast)
        {
            lock (_gate)
            {
                // The check and the timestamp update happen under one lock, so two racing calls
                // cannot both pass.
                if (_lastPlayed.TryGetValue(soundType, out var last) && DateTime.UtcNow - last < _minInterval)
                {
                    return;
                }

                _lastPlayed[soundType] = DateTime.UtcNow;
            }
        }

        try
        {
            PlayWindows(soundType, preferIdleOnly: isBlast);
        }
        catch
        { /* best effort */ }
    }

    // Handled via per-sound pools of Windows MediaPlayers for polyphony
    void PlayWindows(string soundType, bool preferIdleOnly = false)
    {
        if (!_pools.TryGetValue(soundType, out var pool) || pool.Count == 0)
        {
            return;
        }

        MediaPlayer? best = null;
        foreach (var mp in pool)
        {
            var state = mp.PlaybackSession.PlaybackState;
            if (state is MediaPlaybackState.None or MediaPlaybackState.Opening or MediaPlaybackState.Paused)
            {
                best = mp;
                break;
            }

            if (state != MediaPlaybackState.Playing)
            {
                best = mp;
                break;
            }
        }

        // a blast with every pooled player mid-playback: don't cut their decay short
        if (best is null && preferIdleOnly)
        {
            return;
        }
        // Non-blast cues that find no idle player restart the first one.
        best ??= pool[0];

        try
        {
            // Pausing and seeking to zero lets a finished or idle player replay from the start.
            best.Pause();
            best.PlaybackSession.Position = TimeSpan.Zero;
            best.Play();
        }
        catch
        { /* best effort */ }
    }

    void DisposePlayers()
    {
        foreach (var list in _pools.Values)
        {
            foreach (var mp in list)
            {
                try
                {
                    mp.Pause();
                    mp.Source = null;
                    mp.Dispose();
                }
                catch
                { }
            }
        }
        _pools.Clear();
        _wavBytes.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first so Play returns at once while the players are being torn down.
        _disposed = true;
        // This waits for an init still running, then frees what it built.
        lock (_gate)
        {
            DisposePlayers();
        }
    }
}
