/*
 * Builds an in-memory WAV file once, when the class is initialized: a 44-byte PCM header followed
 * by 16-bit mono samples, each repetition being a square-wave tone and then silence.
 */
using System;
using System.IO;
using System.Linq;

namespace ValbeVio.HP01;

/// <summary>
/// The alarm's sound: ten repeats of a short 1600 Hz square-wave tone with a pause between them,
/// generated once as a mono 16-bit 22050 Hz WAV.
/// </summary>
public static class Beeper
{
    const double Frequency = 1600;
    const double ToneDuration = 0.3;
    const double PauseDuration = 0.2;
    const double Volume = 0.2;
    const int Repetitions = 10;

    public static readonly byte[] Wave = BuildWave();

    static byte[] BuildWave()
    {
        const int sampleRate = 22050;
        var toneSamples = (int)(ToneDuration * sampleRate);
        var pauseSamples = (int)(PauseDuration * sampleRate);
        // At 22050 Hz the tone is 6615 samples and the pause 4410, so one period is 11025 samples
        // and all ten make 110250.
        var periodSamples = toneSamples + pauseSamples;
        var totalSamples = periodSamples * Repetitions;
        var amplitude = (short)(Volume * short.MaxValue);

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        var dataBytes = totalSamples * 2;
        writer.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after its own 8 bytes: the remaining 36 header bytes
        // plus 220500 data bytes.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);       // mono
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(dataBytes);

        for (int i = 0; i < totalSamples; i++)
        {
            var t = i * Frequency / sampleRate;
            // Samples past the tone part of their period are silent; otherwise the fractional
            // phase picks the sign, e.g. i = 7 gives t ≈ 0.508, so the negative half.
            var sample = i % periodSamples >= toneSamples ? (short)0
                : t - Math.Floor(t) < 0.5 ? amplitude : (short)-amplitude;
            writer.Write(sample);
        }
        writer.Flush();
        return stream.ToArray();
    }
}
