/*
 * Jitter buffer that turns 16-bit PCM packets pushed by one caller into a steady mono 24 kHz
 * stream pulled by NAudio playback, filling gaps with silence instead of ending the stream.
 * AddSamples appends each packet and records its arrival time with the injected clock. Read stays
 * silent while prebuffering, then plays with a short linear fade-in; on an underrun it fades out
 * what it got, counts the underrun and goes back to prebuffering. Both methods lock the same gate,
 * so the buffering flag, fade counter and last sample stay consistent between producer and audio
 * thread.
 */
using System.Buffers.Binary;
using NAudio.Wave;

namespace WpfSpeechDemo;

internal sealed class GeminiAudioBuffer : IWaveProvider
{
    /// <summary>
    /// Length of every fade in samples; at 24,000 samples per second, 120 samples is 5 ms.
    /// </summary>
    private const int FadeSamples = 120;
    /// <summary>
    /// Millisecond time source compared against lastPacketTime; the default is
    /// Environment.TickCount64.
    /// </summary>
    private readonly Func<long> clock;
    private readonly object gate = new();
    /// <summary>
    /// ReadFully is false, so a short buffer returns fewer bytes than asked, which is how Read
    /// detects an underrun. Five seconds at 48,000 bytes per second gives a capacity of 240,000
    /// bytes.
    /// </summary>
    private readonly BufferedWaveProvider buffer = new(new WaveFormat(24000, 16, 1))
    {
        BufferDuration = TimeSpan.FromSeconds(5),
        ReadFully = false,
    };
    /// <summary>
    /// True while prebuffering: Read emits silence until enough audio has arrived or packets have
    /// stopped coming.
    /// </summary>
    private bool buffering = true;
    private int fadeInRemaining = FadeSamples;
    private long lastPacketTime;
    /// <summary>
    /// Final sample of the last full read, used as the starting level of the fade when the next
    /// read gets no data at all.
    /// </summary>
    private short lastSample;

    internal int Underruns { get; private set; }
    internal long ReceivedBytes { get; private set; }
    public WaveFormat WaveFormat => buffer.WaveFormat;

    internal GeminiAudioBuffer(Func<long>? clock = null)
    {
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    internal void AddSamples(byte[] pcm)
    {
        lock (gate)
        {
            // An odd length would split a sample and shift every later sample by one byte.
            if (pcm.Length % 2 != 0) throw new InvalidOperationException("Gemini: gói PCM16 không hợp lệ.");
            // A packet that does not fit in the free space is rejected whole, so nothing is partly
            // added.
            if (pcm.Length > buffer.BufferLength - buffer.BufferedBytes)
                throw new InvalidOperationException("Gemini: bộ đệm âm thanh đầy. Tắt và bật lại phát âm thanh.");
            buffer.AddSamples(pcm, 0, pcm.Length);
            ReceivedBytes += pcm.Length;
            // Arrival time lets Read start playback from a short buffer once packets stop
            // arriving.
            lastPacketTime = clock();
        }
    }

    public int Read(byte[] output, int offset, int count)
    {
        // Every fade step works on whole two-byte samples, so odd counts are refused.
        if (count % 2 != 0) throw new ArgumentException("PCM reads must contain complete samples.", nameof(count));
        lock (gate)
        {
            // Clearing first makes any unfilled tail silence; a nonzero count is always reported
            // as fully read, so playback never sees end of stream.
            Array.Clear(output, offset, count);
            if (count == 0) return 0;
            if (buffering)
            {
                // Playback starts once 200 ms is queued, or once anything is queued and 200 ms has
                // passed since the last packet; for example, 80 ms queued with the last packet 250
                // ms ago starts playback.
                if (buffer.BufferedBytes == 0 ||
                    (buffer.BufferedDuration.TotalMilliseconds < 200 && clock() - lastPacketTime < 200))
                    return count;
                buffering = false;
                fadeInRemaining = FadeSamples;
            }
            var returned = buffer.Read(output, offset, count);
            for (var i = 0; i < returned && fadeInRemaining > 0; i += 2)
            {
                // Gain climbs from 0/120 to 119/120 over the first 120 samples; the counter
                // persists, so the ramp can span several reads.
                var sample = (short)(BinaryPrimitives.ReadInt16LittleEndian(output.AsSpan(offset + i, 2)) * (FadeSamples - fadeInRemaining) / FadeSamples);
                BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(offset + i, 2), sample);
                fadeInRemaining--;
            }
            if (returned < count) {
                Underruns++;
                buffering = true;
                if (returned > 0) {
                    // Fades the last min(120, returned/2) samples to zero; for example, 40 bytes
                    // returned gives 20 samples with gains from 19/20 down to 0/20.
                    var fadeSamples = Math.Min(FadeSamples, returned / 2);
                    for (var i = 0; i < fadeSamples; i++) {
                        var sourceIndex = offset + returned - (fadeSamples * 2) + (i * 2);
                        var sample = (short)(BinaryPrimitives.ReadInt16LittleEndian(output.AsSpan(sourceIndex, 2)) * (fadeSamples - i - 1) / fadeSamples);
                        BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(sourceIndex, 2), sample);
                    }
                }
                else {
                    // With nothing returned, the silent block instead starts at the previous final
                    // sample and ramps it to zero to avoid a click.
                    var fadeSamples = Math.Min(FadeSamples, count / 2);
                    for (var i = 0; i < fadeSamples; i++)
                        BinaryPrimitives.WriteInt16LittleEndian(
                            output.AsSpan(offset + (i * 2), 2),
                            (short)(lastSample * (fadeSamples - i - 1) / fadeSamples));
                }
                // Reset so a later empty read ramps from zero, which writes pure silence.
                lastSample = 0;
            }
            else if (returned > 0) lastSample = BinaryPrimitives.ReadInt16LittleEndian(output.AsSpan(offset + returned - 2, 2));
            return count;
        }
    }
}
