using System.Buffers.Binary;
using System.Text;
using MissileCommand.Game.Audio;

namespace MissileCommand.Tests;

public class SoundTests
{
    [Fact]
    public async Task PlayReachesAMediaPlayerOnlyWhileEnabled()
    {
        var sound = new SoundManager();
        await sound.InitializeAsync();

        var played = ProcessWide.CaptureError(() => sound.Play("launch"));
        Assert.Equal("audio: play 0.48 s of audio/wav, 42380 bytes", played.Trim());

        sound.Enabled = false;
        Assert.Empty(ProcessWide.CaptureError(() => sound.Play("cant_fire")));
    }

    [Fact]
    public void WavFilesFollowTheGeneratorsRules()
    {
        // The header of a mono 16-bit PCM file, with sizes that agree with its length.
        var wav = ProceduralSoundGenerator.GenerateWav("launch");
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal((uint)wav.Length - 8, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(16u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(16)));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(20)));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(44100u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(24)));
        Assert.Equal(88200u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(28)));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(32)));
        Assert.Equal(16, BinaryPrimitives.ReadUInt16LittleEndian(wav.AsSpan(34)));
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(42336u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal(42380, wav.Length);

        // Each cue's length in samples at 44100 Hz, as the comments give it.
        Assert.Equal(30870, Samples("start_wave"));
        Assert.Equal((int)(44100 * 2.1f), Samples("explosion"));
        Assert.Equal((int)(44100 * 3.4f), Samples("explosion_nuke"));
        Assert.Equal((int)(44100 * 0.18f), Samples("cant_fire"));
        Assert.Equal(3 * 6174, Samples("bonus_points"));
        Assert.Equal(4 * (int)(44100 * 0.225f), Samples("game_over"));

        // An unknown name falls back to a 0.12 s pulse rather than failing or returning nothing.
        var fallback = ProceduralSoundGenerator.GenerateWav("no_such_cue");
        Assert.Equal((int)(44100 * 0.12f), (fallback.Length - 44) / 2);
        Assert.Contains(fallback.Skip(44), b => b != 0);
    }

    [Fact]
    public void BlastPeaksBendSmoothlyBelowFullScale()
    {
        // Normalised to a 0.98 peak, with values over 0.92 bent toward 0.99: the loudest sample
        // stays above every straight one and short of full scale.
        var wav = ProceduralSoundGenerator.GenerateWav("explosion");
        var loudest = Enumerable.Range(0, (wav.Length - 44) / 2)
            .Max(i => Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + i * 2))));
        Assert.InRange(loudest, 0.93 * short.MaxValue, 0.99 * short.MaxValue);
    }

    private static int Samples(string cue) => (ProceduralSoundGenerator.GenerateWav(cue).Length - 44) / 2;
}
