/*
 * Exercises GeminiAudioBuffer with a clock read from the now field, so time moves only when a test
 * sets it; the last case checks CloudSpeechService's mime type check. Pcm builds packets of one
 * repeated 16-bit little-endian sample, and Sample reads a sample back out of Read's output.
 * Together they let the tests assert on the ramp in, the start rule, the underrun fade and the
 * packet limits.
 */
using System.Buffers.Binary;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// geminiAudio: the format check and the playback buffer (24 kHz PCM16 mono, 48 bytes a
/// millisecond), driven by a fake clock. Opening the WASAPI device is Windows only.
/// </summary>
public class GeminiAudioTests
{
    private long now;

    private GeminiAudioBuffer NewBuffer() => new(() => now);

    private static byte[] Pcm(int milliseconds, short value = 12000)
    {
        // At 24000 samples a second, 2 bytes each, that is 48 bytes a millisecond, so 100 ms is
        // 4800 bytes.
        var bytes = new byte[milliseconds * 48];
        for (var i = 0; i < bytes.Length; i += 2) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i), value);
        return bytes;
    }

    private static short Sample(byte[] output, int index) => BinaryPrimitives.ReadInt16LittleEndian(output.AsSpan(index * 2));

    [Fact]
    public void PlaysAfter200MsAreQueuedWithARampInFromZero()
    {
        var buffer = NewBuffer();
        // 960 bytes is 480 samples, or 20 ms. With only 100 ms queued, Read fills the output with
        // silence but still reports the full length.
        var output = new byte[960];
        buffer.AddSamples(Pcm(100));
        Assert.Equal(960, buffer.Read(output, 0, 960));
        Assert.All(output, b => Assert.Equal(0, b));

        buffer.AddSamples(Pcm(100));
        buffer.Read(output, 0, 960);

        Assert.Equal(0, Sample(output, 0));
        // The ramp climbs from 0 at sample 0 to the full 12000 by sample 120, so sample 60 sits
        // halfway, at 6000.
        Assert.Equal(6000, Sample(output, 60));
        Assert.Equal(12000, Sample(output, 120));
        Assert.Equal(9600, buffer.ReceivedBytes);
    }

    [Fact]
    public void AShortBurstPlaysOnceNoPacketCameFor200Ms()
    {
        var buffer = NewBuffer();
        var output = new byte[480];
        buffer.AddSamples(Pcm(50));
        // Only 50 ms is queued, so the clock alone starts playback: at 199 ms sample 200 is still
        // silent, and at 200 ms it plays.
        now = 199;
        buffer.Read(output, 0, 480);
        Assert.Equal(0, Sample(output, 200));
        now = 200;
        buffer.Read(output, 0, 480);
        Assert.Equal(12000, Sample(output, 200));
    }

    [Fact]
    public void AnUnderrunIsCountedFadedAndBuffersAgain()
    {
        var buffer = NewBuffer();
        buffer.AddSamples(Pcm(200));
        // A 210 ms read against 200 ms queued runs dry. Sample 4000 is still full, while sample
        // 4799, the last of the 4800 queued, has faded to 0.
        var output = new byte[9600 + 960];
        buffer.Read(output, 0, output.Length);

        Assert.Equal(1, buffer.Underruns);
        Assert.Equal(0, Sample(output, 4799));
        Assert.Equal(12000, Sample(output, 4000));

        buffer.AddSamples(Pcm(50));
        output = new byte[480];
        buffer.Read(output, 0, 480);
        // After the underrun, 50 ms is not enough to resume, so the buffer fills again and outputs
        // silence.
        Assert.All(output, b => Assert.Equal(0, b));
    }

    [Fact]
    public void RefusesOddAndOversizedPackets()
    {
        var buffer = NewBuffer();
        Assert.Throws<InvalidOperationException>(() => buffer.AddSamples(new byte[3]));
        // The first refusal is for an odd 3-byte length; once 5000 ms is queued, even a 2-byte
        // packet is refused.
        buffer.AddSamples(Pcm(5000));
        Assert.Throws<InvalidOperationException>(() => buffer.AddSamples(new byte[2]));
    }

    [Theory]
    [InlineData("audio/pcm", true)]
    [InlineData("AUDIO/PCM; rate=24000", true)]
    [InlineData("audio/pcm;rate=16000", false)]
    [InlineData("audio/wav", false)]
    public void AcceptsOnlyPcmAt24kHz(string mimeType, bool accepted)
    {
        // The type matches regardless of case and may carry parameters, but a rate other than
        // 24000 or a different type throws.
        var error = Record.Exception(() => CloudSpeechService.ValidateGeminiAudioFormat(mimeType));
        if (accepted) Assert.Null(error);
        else Assert.IsType<InvalidOperationException>(error);
    }
}
