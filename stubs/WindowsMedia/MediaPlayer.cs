// Stand-in for Windows.Media.Playback and Windows.Media.Core, which exist only on Windows. There is
// no sound device here: a play lasts as long as its WAV clip says and is told on standard error.
using Windows.Storage.Streams;

namespace Windows.Media.Core
{
    public sealed class MediaSource
    {
        private MediaSource(InMemoryRandomAccessStream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        internal InMemoryRandomAccessStream Stream { get; }
        internal string ContentType { get; }

        public static MediaSource CreateFromStream(InMemoryRandomAccessStream stream, string contentType)
            => new(stream, contentType);
    }
}

namespace Windows.Media.Playback
{
    using Windows.Media.Core;

    public enum MediaPlayerAudioCategory
    {
        GameEffects,
    }

    public enum MediaPlaybackState
    {
        None,
        Opening,
        Playing,
        Paused,
    }

    public sealed class MediaPlaybackSession
    {
        internal DateTime PlayingUntil { get; set; }
        internal bool Started { get; set; }

        public TimeSpan Position { get; set; }

        public MediaPlaybackState PlaybackState =>
            !Started ? MediaPlaybackState.None
            : DateTime.UtcNow < PlayingUntil ? MediaPlaybackState.Playing
            : MediaPlaybackState.Paused;
    }

    public sealed class MediaPlayer : IDisposable
    {
        public MediaPlayerAudioCategory AudioCategory { get; set; }
        public bool IsLoopingEnabled { get; set; }
        public double Volume { get; set; }
        public MediaSource? Source { get; set; }
        public MediaPlaybackSession PlaybackSession { get; } = new();

        /// <summary>Plays from the session's position to the end of the clip.</summary>
        public void Play()
        {
            if (Source is null)
                return;
            // The clip is read in place; a play happens on the game's tick and needs only the header.
            var data = Source.Stream.Data;
            var length = ClipLength(data.GetBuffer().AsSpan(0, (int)data.Length)) - PlaybackSession.Position;
            if (length < TimeSpan.Zero)
                length = TimeSpan.Zero;
            PlaybackSession.Started = true;
            PlaybackSession.PlayingUntil = DateTime.UtcNow + length;
            Console.Error.WriteLine($"audio: play {length.TotalSeconds:0.00} s of {Source.ContentType}, {data.Length} bytes");
        }

        public void Pause() => PlaybackSession.PlayingUntil = DateTime.MinValue;

        public void Dispose() => Source = null;

        /// <summary>The data size over the byte rate of a 44-byte PCM WAV header; zero for anything shorter.</summary>
        private static TimeSpan ClipLength(ReadOnlySpan<byte> wav)
        {
            if (wav.Length < 44)
                return TimeSpan.Zero;
            var byteRate = BitConverter.ToUInt32(wav[28..]);
            var dataSize = BitConverter.ToUInt32(wav[40..]);
            return byteRate == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)dataSize / byteRate);
        }
    }
}
