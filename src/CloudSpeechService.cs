/*
 * Plays speech in two ways: Azure text-to-speech jobs that pass through a bounded queue drained by
 * one background worker, and raw Gemini PCM chunks that are appended to a live WASAPI player. It
 * also requests short-lived Azure and Gemini tokens and forwards rewrite and account-config calls.
 * All playback state is guarded by speechLock. A version counter lets StopSpeakingAsync invalidate
 * queued jobs, so a job queued before a stop is skipped even if it was already read.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WpfSpeechDemo;

internal sealed class CloudSpeechService:IAsyncDisposable
{
    /// <summary>
    /// Settings and device are captured at enqueue time, and Version records the stop generation
    /// current at that moment.
    /// </summary>
    private sealed record SpeechWork(string Text,string Voice,Dictionary<string,string> Settings,string Device,long Version);
    /// <summary>
    /// Holds at most eight pending jobs; when full, writing discards the oldest pending job rather
    /// than failing.
    /// </summary>
    private readonly Channel<SpeechWork> queue=Channel.CreateBounded<SpeechWork>(new BoundedChannelOptions(8){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=false,SingleWriter=true});
    private readonly object speechLock=new();
    private readonly HttpClient http;
    private readonly Task worker;
    private SpeechSynthesizer? activeSynthesizer;
    private CancellationTokenSource? activeSpeechCancellation;
    private WasapiOut? geminiPlayer;
    private GeminiAudioBuffer? geminiBuffer;
    private MMDevice? geminiDevice;
    private long speechVersion;
    private bool disposed;

    public string? SelectedDevice{get;set;}
    public event Action<string>? SynthesisFailed;

    public CloudSpeechService(HttpClient? client=null)
    {http=client??new HttpClient{Timeout=TimeSpan.FromSeconds(20)};worker=ProcessQueueAsync();}

    public async Task<object> GetSpeechTokenAsync(CancellationToken cancellation)
    {
        var settings=AppSettings.Load();
        var region=AppSettings.Required(settings,"AzureRegion");
        // The region becomes part of a host name, so only lowercase letters, digits and hyphens
        // are allowed.
        if(!Regex.IsMatch(region,"^[a-z0-9-]+$"))throw new InvalidOperationException("AzureRegion không hợp lệ.");
        using var request=new HttpRequestMessage(HttpMethod.Post,$"https://{region}.api.cognitive.microsoft.com/sts/v1.0/issueToken");
        request.Headers.Add("Ocp-Apim-Subscription-Key",AppSettings.Required(settings,"AzureKey"));
        request.Content=new ByteArrayContent([]);
        using var response=await http.SendAsync(request,cancellation);
        response.EnsureSuccessStatusCode();
        return new{Token=await response.Content.ReadAsStringAsync(cancellation),Region=region};
    }

    public Task<string> RewriteAsync(string system,string input,CancellationToken cancellation)
        => GeminiTextService.RewriteAsync(http,AppSettings.Load(),system,input,cancellation);

    public Task<SpeechAccountConfig> GetAccountConfigAsync(string loginKey,CancellationToken cancellation)
        => SpeechAccountConfig.FetchAsync(http,loginKey,cancellation);

    public void Enqueue(string text,string voice,string provider)
    {
        // Blank text, text over 10000 characters, and calls after disposal are ignored silently.
        // Only the lowercase "azure" provider that AppSettings.Provider returns is accepted.
        if(string.IsNullOrWhiteSpace(text)||text.Length>10000||disposed)return;
        if(provider!="azure")throw new InvalidOperationException("Nhà cung cấp giọng đọc không hợp lệ.");
        queue.Writer.TryWrite(new(text,voice,AppSettings.Load(),SelectedDevice,speechVersion));
    }

    public async Task StopSpeakingAsync()
    {
        // Bumps the version so stale jobs are skipped, empties the queue, cancels the current
        // Azure job and tears down the Gemini player. It awaits the synthesizer stop only after
        // leaving the lock, because await cannot run inside a lock.
        try{Task? stopTask;lock(speechLock){speechVersion++;while(queue.Reader.TryRead(out _)){}activeSpeechCancellation?.Cancel();geminiPlayer?.Stop();geminiPlayer?.Dispose();geminiPlayer=null;if(geminiBuffer is not null)MainWindow.WriteLog($"Gemini playback: receivedBytes={geminiBuffer.ReceivedBytes}, bufferGaps={geminiBuffer.Underruns}");geminiBuffer=null;geminiDevice?.Dispose();geminiDevice=null;stopTask=activeSynthesizer?.StopSpeakingAsync();}if(stopTask is not null)await stopTask;}
        catch(Exception exception){MainWindow.WriteLog("TTS stop failed: "+exception.GetType().Name);}
    }

    internal static void ValidateGeminiAudioFormat(string mimeType)
    {
        // Accepts "audio/pcm" with an optional rate=24000 parameter, in any letter case.
        if(!Regex.IsMatch(mimeType,@"^audio/pcm(?:\s*;\s*rate=24000)?$",RegexOptions.IgnoreCase))
            throw new InvalidOperationException("Gemini trả về định dạng audio không hỗ trợ. Cần PCM16 mono 24 kHz.");
    }

    public void EnqueueGeminiAudio(string encoded,string mimeType)
    {
        if(disposed||encoded.Length>2000000)return;
        ValidateGeminiAudioFormat(mimeType);
        var bytes=Convert.FromBase64String(encoded);
        // PCM16 samples are two bytes each, so empty or odd-length chunks are dropped.
        if(bytes.Length==0||bytes.Length%2!=0)return;
        lock(speechLock)
        {
            if(disposed)return;
            // The first chunk opens a shared-mode player on the selected or default device with
            // 120 ms latency. If setup fails, everything is reset so the next chunk retries.
            if(geminiPlayer is null)
            {
                using var enumerator=new MMDeviceEnumerator();
                geminiDevice=string.IsNullOrEmpty(SelectedDevice)?enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia):enumerator.GetDevice(SelectedDevice);
                var player=new WasapiOut(geminiDevice,AudioClientShareMode.Shared,true,120);
                try{geminiBuffer=new();player.Init(geminiBuffer);geminiBuffer.AddSamples(bytes);player.Play();geminiPlayer=player;return;}catch{player.Dispose();geminiDevice.Dispose();geminiDevice=null;geminiBuffer=null;throw;}
            }
            geminiBuffer!.AddSamples(bytes);
        }
    }

    public async Task<object> GetGeminiTokenAsync(string target,string phrases,CancellationToken cancellation,Dictionary<string,string>? configuration=null,string source="")
    {
        var settings=configuration??AppSettings.Load();
        if(string.IsNullOrWhiteSpace(target)||target.Length>35||phrases.Length>30000)throw new InvalidOperationException("Cấu hình Gemini không hợp lệ.");
        var setup=new{
            model="models/"+settings.GetValueOrDefault("GeminiModel","gemini-3.5-live-translate-preview"),
            inputAudioTranscription=new{},
            outputAudioTranscription=new{},
            systemInstruction=new{parts=new[]{new{text="Use these translation glossary entries as terminology guidance: "+phrases}}},
            generationConfig=new{
                responseModalities=new[]{"AUDIO"},
                speechConfig=new{
                    languageCode=target,
                    sameLanguage=!string.IsNullOrWhiteSpace(source)&&string.Equals(source.Split('-')[0],target.Split('-')[0],StringComparison.OrdinalIgnoreCase)
                }
            }
        };
        using var request=new HttpRequestMessage(HttpMethod.Post,"https://generativelanguage.googleapis.com/v1beta/auth_tokens");
        request.Headers.Add("x-goog-api-key",AppSettings.Required(settings,"GeminiApiKey"));
        // The token allows one use and expires in 30 minutes, but a session must be started with
        // it within one minute.
        request.Content=JsonContent.Create(new{uses=1,expireTime=DateTime.UtcNow.AddMinutes(30).ToString("O"),newSessionExpireTime=DateTime.UtcNow.AddMinutes(1).ToString("O"),bidiGenerateContentSetup=setup});
        using var response=await http.SendAsync(request,cancellation);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"Gemini: không tạo được token ({(int)response.StatusCode}). Kiểm tra API key, quyền truy cập model và quota trong AI Studio.");
        using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
        return new{Token=document.RootElement.GetProperty("name").GetString(),Setup=setup};
    }

    private async Task ProcessQueueAsync()
    {
        await foreach(var item in queue.Reader.ReadAllAsync())
        {
            using var current=new CancellationTokenSource();
            lock(speechLock)
            {
                // Skips jobs from before the latest stop, and all jobs after disposal; leaving the
                // loop body here disposes the token source.
                if(item.Version!=speechVersion||disposed)continue;
                activeSpeechCancellation=current;
            }
            try{await SpeakAzureAsync(item,current.Token);}
            catch(Exception exception){if(!current.IsCancellationRequested){MainWindow.WriteLog("Azure TTS failed: "+exception.GetType().Name);SynthesisFailed?.Invoke("Không thể phát giọng đọc Azure.");}}
            finally
            {
                lock(speechLock)
                {
                    activeSpeechCancellation=null;
                    activeSynthesizer=null;
                }
            }
        }
    }

    private async Task SpeakAzureAsync(SpeechWork item,CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var config=SpeechConfig.FromSubscription(AppSettings.Required(item.Settings,"AzureKey"),AppSettings.Required(item.Settings,"AzureRegion"));
        config.SpeechSynthesisVoiceName=string.IsNullOrWhiteSpace(item.Voice)?"en-US-JennyNeural":item.Voice;
        using var output=string.IsNullOrEmpty(item.Device)?AudioConfig.FromDefaultSpeakerOutput():AudioConfig.FromSpeakerOutput(item.Device);
        using var synthesizer=new SpeechSynthesizer(config,output);
        Task<SpeechSynthesisResult> speaking;
        // The synthesizer is published under the lock after a cancellation check, so a concurrent
        // stop either finds it and stops it or has already cancelled this job.
        lock(speechLock){cancellation.ThrowIfCancellationRequested();activeSynthesizer=synthesizer;try{speaking=synthesizer.SpeakTextAsync(item.Text);}catch{activeSynthesizer=null;throw;}}
        // A Canceled result counts as a failure only when this job was not cancelled by a stop.
        try{using var result=await speaking;if(result.Reason==ResultReason.Canceled&&!cancellation.IsCancellationRequested)throw new InvalidOperationException("Azure đã hủy phát giọng đọc.");}
        finally{lock(speechLock)activeSynthesizer=null;}
    }

    public async ValueTask DisposeAsync()
    {
        disposed=true;
        // Completing the writer ends the worker loop once the queue is empty, and the stop call
        // below empties it so that awaiting the worker can finish.
        queue.Writer.TryComplete();
        await StopSpeakingAsync();
        await worker;
        http.Dispose();
    }
}
