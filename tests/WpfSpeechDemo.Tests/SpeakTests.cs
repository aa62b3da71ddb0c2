using System.Diagnostics;
using System.Reflection;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// speak and stopSpeaking, through the Speech SDK stand-in, which makes no sound but takes 60 ms a
/// character to speak.
/// </summary>
public class SpeakTests
{
    [Fact]
    public async Task StopEndsTheUtteranceWithoutAFailure()
    {
        var cloud = new CloudSpeechService(new HttpClient(new StubHttpHandler(System.Net.HttpStatusCode.NotFound)));
        var failures = new List<string>();
        cloud.SynthesisFailed += failures.Add;
        var active = typeof(CloudSpeechService).GetField("activeSynthesizer", BindingFlags.NonPublic | BindingFlags.Instance)!;

        cloud.Enqueue(new string('a', 1000), "", "azure");
        var waited = Stopwatch.StartNew();
        while (active.GetValue(cloud) is null && waited.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(10);
        Assert.NotNull(active.GetValue(cloud));
        await cloud.StopSpeakingAsync();
        // Disposing waits for the worker, which would otherwise speak for a minute.
        var disposing = Stopwatch.StartNew();
        await cloud.DisposeAsync();

        Assert.True(disposing.Elapsed < TimeSpan.FromSeconds(5));
        Assert.Empty(failures);
    }

    [Fact]
    public async Task OnlyAzureSpeaks()
    {
        await using var cloud = new CloudSpeechService(new HttpClient(new StubHttpHandler(System.Net.HttpStatusCode.NotFound)));
        Assert.Throws<InvalidOperationException>(() => cloud.Enqueue("Xin chào", "", "gemini"));
    }
}
