/*
 * Records changes of the output byte by cycle and, on each Flush, renders the cycles since the
 * last Flush into 16-bit samples. Levels hold between events and pass through a high-pass filter.
 * Every Flush clears the record and moves the span start.
 */
using System;
using System.Collections.Generic;

namespace ValbeVio.HP41;

/// Turns the nut's beeper record into samples at 44100 Hz, through a
/// DC-blocking filter
public sealed class Beeper
{
    public const int SampleRate = 44100;
    private const float Volume = 0.25f;

    private readonly List<(long cycle, float level)> events = new();
    private float level;
    private long flushedCycle;
    private float lastInput, lastOutput;
    /// <summary>
    /// Fraction of a sample carried to the next span, so truncation loses no time.
    /// </summary>
    private double samplePosition;

    /// <summary>
    /// Share of set bits: 0x0F gives 4/8 = 0.5.
    /// </summary>
    private static float Level(byte fo) => Convert.ToString(fo, 2).Count(bit => bit == '1') / 8f;

    public void Record(long cycle, byte fo) => events.Add((cycle, Level(fo)));

    /// The samples the recorded span produces, and a start for the next span;
    /// null when the beeper stays off
    public short[]? Flush(long cycle, double cyclesPerSecond, bool enabled)
    {
        short[]? samples = null;
        if (enabled && events.Count > 0 && cycle > flushedCycle)
        {
            double samplesPerCycle = SampleRate / cyclesPerSecond;
            double total = (cycle - flushedCycle) * samplesPerCycle + samplePosition;
            // At 6400 cycles per second, 100 cycles give 6.890625 samples each, 689.0625 in all:
            // 689 samples, with 0.0625 carried.
            int count = (int)total;
            samplePosition = total - count;
            if (count > 0)
            {
                samples = new short[count];
                float current = level;
                int next = 0;
                for (int i = 0; i < count; i++)
                {
                    long time = flushedCycle + (long)(i / samplesPerCycle);
                    while (next < events.Count && events[next].cycle <= time)
                        current = events[next++].level;
                    // y = x − previous x + 0.995·previous y, so a held level decays to zero.
                    float output = current - lastInput + 0.995f * lastOutput;
                    lastInput = current;
                    lastOutput = output;
                    samples[i] = (short)(Math.Clamp(output * Volume, -1, 1) * 32767);
                }
            }
        }
        else
            samplePosition = 0;

        if (events.Count > 0)
            level = events[^1].level;
        events.Clear();
        flushedCycle = cycle;
        return samples;
    }
}
