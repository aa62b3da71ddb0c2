// Stand-in for the part of the Azure Speech SDK (Microsoft.CognitiveServices.Speech) that
// CloudSpeechService calls; no registry here serves the real package. Azure's neural voices and
// the speaker are not rebuilt: nothing is sent and no sound is made. SpeakTextAsync lasts about as
// long as reading the text aloud would (60 ms a character) and ends at once with Canceled when
// StopSpeakingAsync is called.
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ResultReason
    {
        SynthesizingAudioCompleted,
        Canceled,
    }

    public sealed class SpeechConfig
    {
        public string? SpeechSynthesisVoiceName { get; set; }

        public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new();
    }

    public sealed class SpeechSynthesisResult : IDisposable
    {
        internal SpeechSynthesisResult(ResultReason reason)
        {
            Reason = reason;
        }

        public ResultReason Reason { get; }

        public void Dispose() { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private const int MillisecondsPerCharacter = 60;
        private readonly CancellationTokenSource stop = new();

        public SpeechSynthesizer(SpeechConfig config, AudioConfig audioConfig) { }

        public async Task<SpeechSynthesisResult> SpeakTextAsync(string text)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds((double)text.Length * MillisecondsPerCharacter), stop.Token);
                return new SpeechSynthesisResult(ResultReason.SynthesizingAudioCompleted);
            }
            catch (OperationCanceledException)
            {
                return new SpeechSynthesisResult(ResultReason.Canceled);
            }
        }

        public Task StopSpeakingAsync()
        {
            stop.Cancel();
            return Task.CompletedTask;
        }

        public void Dispose() => stop.Dispose();
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public sealed class AudioConfig : IDisposable
    {
        public static AudioConfig FromDefaultSpeakerOutput() => new();

        public static AudioConfig FromSpeakerOutput(string deviceName) => new();

        public void Dispose() { }
    }
}
