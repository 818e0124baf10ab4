/*
 * Synthesizes each game sound effect in code and returns it as a complete mono 16-bit PCM WAV file
 * held in a byte array. GenerateWav maps a cue name to a generator, and each generator renders
 * samples in a per-sample loop that mixes sine oscillators with white noise from a fixed-seed
 * Random smoothed by one-pole lowpass stages, all shaped by an envelope. The fixed seeds make a
 * cue identical on every call at the same sample rate. Most generators convert samples through
 * ToSample's tanh soft clip, while the explosion generator collects doubles and scales them with
 * NormalizePeak. Every path ends in WrapWav, which prepends the 44-byte RIFF header.
 */
using System;

namespace MissileCommand.Game.Audio;

/// <summary>
/// Procedural 16-bit PCM WAV generation. Shared across targets; returns complete WAV files as byte arrays.
/// </summary>
public static class ProceduralSoundGenerator
{
    // Optional tuning per cue if you want to tweak feel later
    const float AirBlastGrow = 0.7f;      // ABM growth
    /// <summary>
    /// Grow, hold and shrink add up to 2.0 s, so in the 2.1 s buffer the envelope is already zero
    /// for the final 0.1 s.
    /// </summary>
    const float AirBlastHold = 0.40f;     // hold @ full radius
    const float AirBlastShrink = 0.9f;    // fade/shrink
    const float AirBlastLifetime = 2.1f;  // total ~2.1s

    /// <summary>
    /// The nuke phases add up to 3.15 s, leaving the last 0.25 s of its 3.40 s buffer silent once
    /// the envelope reaches zero.
    /// </summary>
    const float NukeGrow = 0.55f;
    const float NukeHold = 1.10f;
    const float NukeShrink = 1.50f;
    const float NukeLifetime = 3.40f;
    /// <summary>
    /// Any name not listed, null included, falls through to a 0.12 s, 60 Hz pulse; sampleRate sets
    /// both the sample count and the rate written into the header.
    /// </summary>
    public static byte[] GenerateWav(string soundType, int sampleRate = 44100)
    {
        return soundType switch
        {
            "launch" => GenerateLaunchWhoosh(sampleRate),

            // Centered air-blast explosion (ABM detonation)
            "explosion" => GenerateAbmBoom(sampleRate),
            "explosion_nuke" => GenerateNukeRumble(sampleRate),

            "bonus_points" => GenerateBassStabs(new[] { 72, 90, 108 }, 0.42f, sampleRate, 0.82),
            "bonus_city" => GenerateBassStabs(new[] { 55, 72, 90, 110 }, 0.55f, sampleRate, 0.85),
            "start_wave" => GenerateStartWave(sampleRate),
            "game_over" => GenerateGameOver(sampleRate),
            "cant_fire" => GenerateCantFire(sampleRate),
            _ => GenerateBassPulse(60f, 0.12f, sampleRate, 0.5)
        };
    }
    /// <summary>
    /// Lays a three-stage lowpassed noise whoosh over two falling sine sweeps for 0.48 s, which is
    /// 21168 samples at 44100 Hz.
    /// </summary>
    static byte[] GenerateLaunchWhoosh(int sampleRate)
    {
        const float duration = 0.48f;
        var n = (int)(sampleRate * duration);
        var data = new short[n];
        var rng = new Random(19);

        // Soft lowpassed filtered noise (the "whoosh") — no highpassed hiss
        double ln1 = 0, ln2 = 0, ln3 = 0;
        // Phases are accumulated sample by sample rather than computed as sin(2πft), so the pitch
        // can glide without jumps in the waveform.
        double ph1 = 0, ph2 = 0;

        for (var i = 0; i < n; i++)
        {
            var t = i / (float)sampleRate;
            var u = t / duration;          // 0..1 normalized

            // Short fade-in so it grows out of the launcher, then a fade-out at the tail.
            double env = Smoothstep(0f, 0.12f, u);
            // The envelope rises over the first 12% and falls from 55% to the end, so at u = 0.06
            // it is 0.5 and at u = 1 it is 0.
            env *= 1f - Smoothstep(0.55f, 1f, u);

            // Lowpass filter — ONLY low-mid range. No upper noise = no hiss.
            // Slightly closed for "air-ish" softness.
            double fc = 0.018 + 0.045 * Math.Sin(Math.PI * Math.Clamp(u * 1.15, 0, 1));
            // The cutoff from the line above peaks at 0.063 near u ≈ 0.43 and sits at its 0.018
            // floor from u ≈ 0.87 onward.
            var white = rng.NextDouble() * 2.0 - 1.0;
            // Each stage is a one-pole lowpass: the state moves toward its input by the fraction
            // fc, so a smaller fc gives a darker sound.
            ln1 += (white - ln1) * fc;
            ln2 += (ln1 - ln2) * fc * 1.10;   // gentle second stage to kill remaining hiss
            ln3 += (ln2 - ln3) * fc * 1.10;   // optional third gentle stage for extra smoothness

            // Deep falling bass pitch sweep (hard + low). Start high, descend to 38 Hz.
            double freq = 70.0 - 32.0 * u;       // 70 → 38 Hz, sub-bass chug
            ph1 += 2 * Math.PI * freq / sampleRate;
            // The main sweep's amplitude falls from 1.0 at the start to 0.55 at the end.
            var bass1 = Math.Sin(ph1) * (0.55 + 0.45 * (1 - u));

            // Second sub-bass layer (32 → 22 Hz) for extra weight and "deeper voice"
            double freq2 = 32.0 - 10.0 * u;
            ph2 += 2 * Math.PI * freq2 / sampleRate;
            // This layer follows the envelope only partly, ranging between 0.27 and 0.45 in
            // amplitude.
            var bass2 = Math.Sin(ph2) * 0.45 * (0.6 + 0.4 * env);

            // Slight flutter only (no vibrato on sweep)
            var lfo = 0.88 + 0.12 * Math.Sin(2 * Math.PI * (3.5 + 2.5 * u) * t);

            // Main mix: low smoky air + dual deep bass layers
            double s = ln3 * 1.35 * lfo + bass1 * 0.95 + bass2 * 0.7;
            s *= env;

            // ToSample applies tanh, so the mix can exceed 1 without hard clipping; the total gain
            // here is 0.90 × 1.15 ≈ 1.035.
            data[i] = ToSample(s, 0.90);
        }
        return WrapWav(data, sampleRate);
    }

    static byte[] GenerateAbmBoom(int sampleRate)
    {
        // Mid, impactful air-burst
        // Deep "bathtub" body without harsh crack.
        return GenerateExplosionBlast(
            sampleRate,
            duration: AirBlastLifetime,
            grow: AirBlastGrow,
            hold: AirBlastHold,
            shrink: AirBlastShrink,
            seed: 53,
            toneShift: 1.0,
            filterOpen: 0.16,
            filterClose: 0.10,
            thumpHz: 240, thump2Hz: 170, thump3Hz: 140,
            bodyMix: 1.10, midMix: 1.15,
            loudness: 1.3);
    }

    /// <summary>
    /// A toneShift of 0.82 delays the second and third thumps to 0.0954 s and 0.2344 s, against
    /// 0.09 s and 0.22 s for the air blast.
    /// </summary>
    static byte[] GenerateNukeRumble(int sampleRate)
    {
        // Deeper, darker, dominant for the bigger nuke blast
        return GenerateExplosionBlast(
            sampleRate,
            duration: NukeLifetime,
            grow: NukeGrow,
            hold: NukeHold,
            shrink: NukeShrink,
            seed: 91,
            toneShift: 0.82,
            filterOpen: 0.12,
            filterClose: 0.08,
            thumpHz: 195, thump2Hz: 140, thump3Hz: 110,
            bodyMix: 1.25, midMix: 0.95,
            loudness: 1.4);
    }
    /// <summary>
    /// Renders into doubles rather than shorts so the whole buffer can be peak-normalized after
    /// mixing a noise body, three staggered decaying sine thumps and random pops under a grow, hold
    /// and shrink envelope.
    /// </summary>
    static byte[] GenerateExplosionBlast(
        int sampleRate,
        float duration,
        float grow,
        float hold,
        float shrink,
        int seed,
        double toneShift,
        double filterOpen,
        double filterClose,
        double thumpHz,
        double thump2Hz,
        double thump3Hz,
        double bodyMix,
        double midMix,
        double loudness)
    {
        // For the air blast this is 2.1 × 44100 = 92610 samples; for the nuke it is 149940.
        var total = (int)(sampleRate * duration);
        var raw = new double[total];
        var rng = new Random(seed);

        double n1 = 0, n2 = 0, n3 = 0, n4 = 0;
        double sub = 0;
        double ph1 = 0, ph2 = 0, ph3 = 0;

        float peakEnd = grow + hold;
        // For the air blast peakEnd is 1.1 s and dieEnd is 2.0 s; past dieEnd every sample is
        // zero.
        float dieEnd = peakEnd + shrink;

        // These are the start times of the second and third thumps, and a toneShift below 1 moves
        // both later.
        double shiftA = 0.09 + 0.03 * (1.0 - toneShift);
        double shiftB = 0.22 + 0.08 * (1.0 - toneShift);

        for (var i = 0; i < total; i++)
        {
            double t = i / (double)sampleRate;
            double u = Math.Clamp(t / duration, 0.0, 1.0);

            // --- ENVELOPE ---
            double env;
            // A 2 ms linear ramp avoids a click at the first sample; the growth phase then only
            // runs from 0.9 to 1.0, so the blast starts near full level.
            if (t < 0.002) env = t / 0.002;
            else if (t < grow) env = 0.9 + 0.1 * (t / grow);
            else if (t < peakEnd) env = 1.0;
            else if (t < dieEnd)
            {
                double x = (t - peakEnd) / shrink;
                // During the shrink phase x runs from 0 to 1, and (1 − x)^1.4 drops faster than a
                // straight line, giving about 0.38 halfway through.
                env = Math.Pow(1.0 - x, 1.4);
            }
            else env = 0.0;

            // --- FILTER SWEEP ---
            double fc = filterOpen - filterClose * u;
            // The air blast sweeps fc from 0.16 to 0.06 and the nuke from 0.12 to 0.04, both
            // inside this range, so the clamp only acts on other arguments.
            fc = Math.Clamp(fc, 0.035, 0.20);

            var white = rng.NextDouble() * 2.0 - 1.0;
            n1 += (white - n1) * fc;
            n2 += (n1 - n2) * fc;
            n3 += (n2 - n3) * (fc * 0.85);
            // n1 − n3 removes the low end that both stages share, leaving a mid band that n4 then
            // smooths.
            n4 += (n1 - n3 - n4) * (fc * 1.4);
            // Subtracting 35% of the previous n4 tilts that band upward; sub must be updated after
            // this line so it still holds the prior sample when read.
            var highpassed = n4 - sub * 0.35;
            sub = n4;

            // flutter
            double flutter = 0.75 +
                0.15 * Math.Sin(2 * Math.PI * (7.3 + u * 4.0) * t + white * 0.5) +
                0.1 * Math.Sin(2 * Math.PI * 13.1 * t * (1.0 + 0.3 * white));

            // Body mix: lowpassed noise plus a mid band, modulated by flutter
            double body = (n3 * bodyMix + highpassed * midMix) * flutter;

            // --- THUMP SYSTEM ---
            double thump = 0.0;
            // For the air blast the first thump decays as e^(−14t), down to about 25% by 0.1 s.
            double thumpDecay = Math.Exp(-t * (12.0 + toneShift * 2.0));
            // The pitch glides down to two-thirds of thumpHz within the first 1/12 s, for example
            // from 240 Hz to 160.8 Hz.
            double f1 = thumpHz - thumpHz * 0.33 * Math.Min(1.0, t * 12.0);
            ph1 += 2 * Math.PI * f1 / sampleRate;
            thump += Math.Sin(ph1) * thumpDecay * 1.15;
            // Doubling ph1 adds an octave overtone that dies out faster through its extra e^(−20t)
            // factor.
            thump += Math.Sin(ph1 * 2.0) * thumpDecay * 0.22 * Math.Exp(-t * 20.0);

            // Each later thump has its own phase and clock, and its phase only advances once its
            // start time is reached, so it begins at zero phase.
            if (t >= shiftA)
            {
                double t2 = t - shiftA;
                double decay2 = Math.Exp(-t2 * 9.0) * 0.70;
                double f2 = thump2Hz - thump2Hz * 0.25 * Math.Min(1.0, t2 * 8.0);
                ph2 += 2 * Math.PI * f2 / sampleRate;
                thump += Math.Sin(ph2) * decay2;
            }
            if (t >= shiftB)
            {
                double t3 = t - shiftB;
                double decay3 = Math.Exp(-t3 * 7.0) * 0.50;
                double f3 = thump3Hz - thump3Hz * 0.22 * Math.Min(1.0, t3 * 6.0);
                ph3 += 2 * Math.PI * f3 / sampleRate;
                thump += Math.Sin(ph3) * decay3;
            }

            // --- RANDOM CRACKLE POPS (denser and louder at the start) ---
            double pop = 0.0;
            // Pops draw from the same Random as the noise, so any change to this logic also
            // changes the noise sequence for a given seed; about 4% of samples pop in the first
            // 0.25 s, then about 0.8%.
            if (t < 0.25 && rng.NextDouble() < 0.04)
            {
                pop = (rng.NextDouble() * 2.0 - 1.0) * Math.Exp(-t * 8.0) * 0.20;
            }
            else if (t >= 0.25 && rng.NextDouble() < 0.008)
            {
                pop = (rng.NextDouble() * 2.0 - 1.0) * 0.06 * env;
            }

            raw[i] = (body + thump * 0.95 + pop) * env * loudness;
        }

        // The loudest sample is scaled to 0.98 before conversion to 16-bit.
        return WrapWav(NormalizePeak(raw, 0.98), sampleRate);
    }
    /// <summary>
    /// Its 0.7 s length reuses AirBlastGrow, so changing the air blast's growth time also changes
    /// this cue, which is 30870 samples at 44100 Hz.
    /// </summary>
    static byte[] GenerateStartWave(int sampleRate)
    {
        const float duration = AirBlastGrow;
        var n = (int)(sampleRate * duration);
        var data = new short[n];
        double p1 = 0, p2 = 0, n1 = 0;
        var rng = new Random(3);
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)sampleRate;
            var u = t / duration;
            var attack = Smoothstep(0f, 0.1f, u);
            // Here the same constant acts as a fraction of the cue: the fade begins at u = 0.7,
            // which is 0.49 s in.
            var decay = 1f - Smoothstep(AirBlastGrow, 1f, u);
            var env = attack * decay;
            // The tone rises from 40 Hz to 90 Hz, and the sub an octave below goes from 20 Hz to
            // 45 Hz.
            var freq = 40.0 + 50.0 * u;
            p1 += 2 * Math.PI * freq / sampleRate;
            p2 += 2 * Math.PI * (freq * 0.5) / sampleRate;   // sub
            var noise = rng.NextDouble() * 2.0 - 1.0;
            n1 += (noise - n1) * 0.03;
            var s = Math.Sin(p1) * 0.85 + Math.Sin(p2) * 0.55 + n1 * 0.35 * (1f - u);
            data[i] = ToSample(s * env, 0.8);
        }
        return WrapWav(data, sampleRate);
    }

    /// <summary>
    /// Four descending stabs of 0.225 s each, lasting 0.9 s in all.
    /// </summary>
    static byte[] GenerateGameOver(int sampleRate) =>
        GenerateBassStabs(new[] { 55, 41, 31, 24 }, 0.9f, sampleRate, 0.88);

    /// <summary>
    /// A 0.18 s, 48 Hz thud with a 10 ms attack; e^(−14t) leaves about 8% of the level at the end.
    /// </summary>
    static byte[] GenerateCantFire(int sampleRate)
    {
        const float duration = 0.18f;
        var n = (int)(sampleRate * duration);
        var data = new short[n];
        double ph = 0, n1 = 0;
        var rng = new Random(5);
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)sampleRate;
            var env = Math.Exp(-t * 14) * Smoothstep(0f, 0.01f, t);
            ph += 2 * Math.PI * 48 / sampleRate;
            var white = rng.NextDouble() * 2.0 - 1.0;
            n1 += (white - n1) * 0.05;
            var s = Math.Sin(ph) * 0.9 + n1 * 0.35;
            data[i] = ToSample(s * env, 0.7);
        }
        return WrapWav(data, sampleRate);
    }

    // ---- Bass-stab sequence (deep) ----
    static byte[] GenerateBassStabs(int[] freqsHz, float duration, int sampleRate, double volume)
    {
        // Duration is split evenly between the stabs, so bonus_points plays three stabs of 0.14 s
        // each.
        var perStab = duration / freqsHz.Length;
        var samples = new List<short>((int)(sampleRate * duration) + 8);
        // The seed depends only on the stab count, so bonus_city and game_over, which both have
        // four stabs, share the same noise sequence.
        var rng = new Random(freqsHz.Length * 17);
        foreach (var hz in freqsHz)
        {
            var n = (int)(sampleRate * perStab);
            // Phase and noise state reset for each stab, so every stab starts at zero phase with a
            // fresh attack.
            double ph1 = 0, ph2 = 0, nn = 0;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)sampleRate;
                var u = t / perStab;
                // The attack takes the first 3% of a stab and the fade starts at 45%, and
                // e^(−2.8t) is applied on top with t restarting for each stab.
                double env = Smoothstep(0f, 0.03f, u) * (1 - Smoothstep(0.45f, 1f, u)) * Math.Exp(-t * 2.8);
                ph1 += 2 * Math.PI * hz / sampleRate;
                ph2 += 2 * Math.PI * (hz * 0.5) / sampleRate;
                var white = rng.NextDouble() * 2.0 - 1.0;
                nn += (white - nn) * 0.025;
                double s = Math.Sin(ph1) * 0.9 + Math.Sin(ph2) * 0.55 + nn * 0.25;
                samples.Add(ToSample(s * env, volume));
            }
        }
        return WrapWav(samples.ToArray(), sampleRate);
    }

    static byte[] GenerateBassPulse(float freq, float duration, int sampleRate, double volume)
    {
        var n = (int)(sampleRate * duration);
        var data = new short[n];
        double ph = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)sampleRate;
            var env = Math.Exp(-t * 10) * Smoothstep(0f, 0.01f, t);
            ph += 2 * Math.PI * freq / sampleRate;
            data[i] = ToSample(Math.Sin(ph) * env, volume);
        }
        return WrapWav(data, sampleRate);
    }

    /// <summary>
    /// Returns the curve 3t² − 2t³ of x's position between the edges, giving 0.5 at the midpoint;
    /// when the edges are equal or reversed it becomes a hard step at edge1.
    /// </summary>
    static double Smoothstep(float edge0, float edge1, float x)
    {
        if (edge1 <= edge0)
        {
            return x >= edge1 ? 1 : 0;
        }
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// tanh keeps the result inside (−1, 1) and the cast rounds toward zero; for example, a sample
    /// of 1.0 at volume 0.8 gives tanh(0.92) ≈ 0.726, about 23790.
    /// </summary>
    static short ToSample(double sample, double volume) =>
        (short)(Math.Clamp(Math.Tanh(sample * volume * 1.15), -1, 1) * short.MaxValue);

    // Pass result through a soft-ish clip so filtered noise never reaches clipping.
    static short[] NormalizePeak(double[] raw, double peakTarget)
    {
        double peak = 0;
        foreach (var v in raw)
        {
            var a = Math.Abs(v);
            if (a > peak)
            {
                peak = a;
            }
        }
        // A silent buffer comes back as all zeros instead of being divided by a near-zero peak.
        if (peak < 1e-9)
        {
            return new short[raw.Length];
        }
        var scale = peakTarget / peak;
        var result = new short[raw.Length];
        for (var i = 0; i < raw.Length; i++)
        {
            var v = raw[i] * scale;
            // Only values above 0.92 are bent, onto a knee that meets the straight part there and
            // never passes 0.99. For example, the 0.98 peak becomes 0.92 + 0.07 * tanh(0.06 / 0.07)
            // ≈ 0.969.
            if (Math.Abs(v) > 0.92)
            {
                v = Math.Sign(v) * (0.92 + 0.07 * Math.Tanh((Math.Abs(v) - 0.92) / 0.07));
            }
            // A full-scale negative value maps to −32767, not −32768.
            result[i] = (short)(Math.Clamp(v, -1, 1) * short.MaxValue);
        }
        return result;
    }

    /// <summary>
    /// The output holds 44 bytes plus 2 per sample, so a 92610-sample air blast becomes 185264
    /// bytes.
    /// </summary>
    static byte[] WrapWav(short[] data, int sampleRate)
    {
        // Build the complete 44-byte header + PCM in a single byte array (no MemoryStream required).
        var headerSize = 44;
        var dataSize = data.Length * 2;
        var fileSize = headerSize + dataSize;

        var buffer = new byte[fileSize];

        // RIFF header
        buffer[0] = (byte)'R'; buffer[1] = (byte)'I'; buffer[2] = (byte)'F'; buffer[3] = (byte)'F';
        // The RIFF size leaves out the 8 bytes of the "RIFF" id and this size field itself.
        WriteLE32(buffer, 4, (uint)(fileSize - 8));
        buffer[8] = (byte)'W'; buffer[9] = (byte)'A'; buffer[10] = (byte)'V'; buffer[11] = (byte)'E';

        // fmt chunk
        buffer[12] = (byte)'f'; buffer[13] = (byte)'m'; buffer[14] = (byte)'t'; buffer[15] = (byte)' ';
        WriteLE32(buffer, 16, 16);                    // chunk size
        WriteLE16(buffer, 20, 1);                     // PCM
        WriteLE16(buffer, 22, 1);                     // mono
        WriteLE32(buffer, 24, (uint)sampleRate);
        // Byte rate is sampleRate × 2 because each mono 16-bit frame takes two bytes, which is
        // also the block align written next.
        WriteLE32(buffer, 28, (uint)(sampleRate * 2));
        WriteLE16(buffer, 32, 2);
        WriteLE16(buffer, 34, 16);

        // data chunk
        buffer[36] = (byte)'d'; buffer[37] = (byte)'a'; buffer[38] = (byte)'t'; buffer[39] = (byte)'a';
        WriteLE32(buffer, 40, (uint)dataSize);

        // PCM samples (little endian)
        var pos = headerSize;
        foreach (var s in data)
        {
            // Casting to ushort keeps the two's-complement bits, so −1 is written as FF FF.
            WriteLE16(buffer, pos, (ushort)s);
            pos += 2;
        }

        return buffer;
    }

    /// <summary>
    /// Writes the least significant byte first, as the WAV format requires.
    /// </summary>
    static void WriteLE32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value & 0xFF);
        buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    static void WriteLE16(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value & 0xFF);
        buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
    }
}
