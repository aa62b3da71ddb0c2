/*
 * Hosts the WebView2 user interface and bridges its pages to the native speech service. The
 * constructor wires the cloud service and a Closing handler that cancels the first close, shuts
 * the service down and then closes for real. The Loaded handler builds the browser, limits
 * navigation and permissions to two packaged pages, and posts the audio output devices after each
 * page load. ReceiveMessage treats each web message as a string dictionary with an action and an
 * optional requestId, tracks each request with its own timeout, and replies unless the page
 * changed meanwhile. pageVersion, sessionProvider and requests are the state these handlers share.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using NAudio.CoreAudioApi;
using Microsoft.Web.WebView2.Core;

namespace WpfSpeechDemo;

public partial class MainWindow
{
    /// <summary>
    /// Per-user local application data folder holding the browser profile, fonts, saved text and
    /// logs.
    /// </summary>
    private static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLRAZO.SmartTranslation");
    private static readonly string FontDirectory = Path.Combine(DataDirectory, "Fonts");
    private readonly CloudSpeechService cloud;
    /// <summary>
    /// Pending tracked requests keyed by requestId; ReceiveMessage caps them at 16, and they are
    /// cancelled on navigation and at shutdown.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> requests = new();
    /// <summary>
    /// Provider from the last successful loginConfig on the current page; it is null until then and
    /// reset on every new page version, and it gates the token, audio and speak actions.
    /// </summary>
    private string? sessionProvider;
    private bool isFullscreen;
    /// <summary>
    /// Once set, new messages and posts are ignored and further close attempts return immediately.
    /// </summary>
    private bool shuttingDown;
    /// <summary>
    /// Lets the final Close call through after shutdown work has finished.
    /// </summary>
    private bool readyToClose;
    /// <summary>
    /// Incremented on every real navigation, so results of requests started on an earlier page are
    /// discarded.
    /// </summary>
    private long pageVersion;

    public MainWindow()
    {
        cloud = new CloudSpeechService();
        // Posting goes through Dispatcher.BeginInvoke, so the WebView is touched on the UI thread
        // whichever thread raises the event.
        cloud.SynthesisFailed += message => Dispatcher.BeginInvoke(() => Post(new { type = "hostError", message }));
        InitializeComponent();
        Topmost = false;
        Loaded += InitializeWebView;
        // The first close is cancelled so the asynchronous shutdown can finish; after cleanup,
        // readyToClose lets the second Close pass straight through this handler.
        Closing += async (_, e) =>
        {
            if (readyToClose) return;
            e.Cancel = true;
            if (shuttingDown) return;
            shuttingDown = true;
            CancelRequests();
            try { await cloud.DisposeAsync(); }
            catch (Exception ex) { WriteLog("Shutdown failed: " + ex.GetType().Name); }
            finally
            {
                // The WebView is disposed and the window closed even if the service shutdown
                // threw.
                WebView.Dispose();
                readyToClose = true;
                Close();
            }
        };
    }

    private async void InitializeWebView(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(FontDirectory);
            // The browser profile is kept under the data folder.
            var environment = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(DataDirectory, "WebView2"));
            await WebView.EnsureCoreWebView2Async(environment);
            var core = WebView.CoreWebView2;
            // Packaged pages are served from a virtual https host; DenyCors blocks cross-origin
            // access to these files.
            core.SetVirtualHostNameToFolderMapping(
                "app.solrazo.local", Path.Combine(AppContext.BaseDirectory, "WebAssets"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDevToolsEnabled = false;
            // The fonts host uses Allow, so fonts saved by saveFontFile can be loaded cross-origin
            // by the pages.
            core.SetVirtualHostNameToFolderMapping(
                "fonts.solrazo.local", FontDirectory, CoreWebView2HostResourceAccessKind.Allow);
            // Only the two packaged pages may load. A change only to the fragment of the current
            // page keeps the session; any other navigation, a reload included, starts a new page
            // version and drops the provider, pending requests and speech.
            core.NavigationStarting += (_, args) =>
            {
                if (!IsLocalPage(args.Uri)) { args.Cancel = true; return; }
                var target = new Uri(args.Uri);
                // For example, speech.html to speech.html#settings keeps state, while a Reload of
                // a URL with a fragment still resets.
                if (target.Fragment.Length > 0 && args.NavigationKind != CoreWebView2NavigationKind.Reload &&
                    target.GetLeftPart(UriPartial.Query) == new Uri(core.Source).GetLeftPart(UriPartial.Query)) return;
                pageVersion++;
                sessionProvider = null;
                CancelRequests();
                // Stopping speech is not awaited; the handler returns at once.
                _ = cloud.StopSpeakingAsync();
            };
            // Marking the request handled with no new window suppresses every popup.
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.PermissionRequested += (_, args) =>
            {
                // Only this packaged host page needs microphone access.
                var allow = args.PermissionKind == CoreWebView2PermissionKind.Microphone &&
                    IsLocalPage(core.Source) && IsLocalPermissionOrigin(args.Uri);
                // Every other permission, and the microphone for any other page or origin, is
                // denied; each decision is logged.
                args.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                WriteLog($"Permission {args.PermissionKind}: {(allow ? "allowed" : "denied")}");
            };
            core.WebMessageReceived += ReceiveMessage;
            core.NavigationCompleted += (_, args) =>
            {
                // Runs only after a successful load of a packaged page; the list is posted as a
                // bare JSON array of name and id objects with no type field.
                if (!args.IsSuccess || !IsLocalPage(core.Source)) return;
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                    var list = new List<object>();
                    // Each device is disposed right after its name and ID are read.
                    foreach (var device in devices) using (device) list.Add(new { name = device.FriendlyName, id = device.ID });
                    Post(list);
                }
                catch (Exception exception) { WriteLog("Audio enumeration failed: " + exception.GetType().Name); }
            };
            WebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            core.Navigate("https://app.solrazo.local/login.html");
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged.
            WriteLog("Không thể khởi tạo WebView: " + exception.GetType().Name);
            MessageBox.Show("Không thể mở giao diện. Kiểm tra Microsoft Edge WebView2 Runtime.", "SOLRAZO Smart Translation");
        }
    }

    /// <summary>
    /// Only the exact paths /login.html and /speech.html on the app origin count; query and
    /// fragment are ignored.
    /// </summary>
    private static bool IsLocalPage(string address) =>
        IsAppOrigin(address) && Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        (uri.AbsolutePath is "/login.html" or "/speech.html");

    /// <summary>
    /// Requires https, the exact app host, the default port and no user info, so an explicit port
    /// such as :8443 or a user@ prefix fails.
    /// </summary>
    private static bool IsAppOrigin(string address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && uri.Host == "app.solrazo.local" && uri.IsDefaultPort && uri.UserInfo.Length == 0;

    private static bool IsLocalPermissionOrigin(string address) => IsAppOrigin(address);

    private async void ReceiveMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other page, or arriving after shutdown has begun, are dropped without
        // a reply.
        if (!IsLocalPage(e.Source) || shuttingDown) return;
        string? requestId = null;
        CancellationTokenSource? cancellation = null;
        // Captured before any await, so later checks can tell whether the page changed while the
        // request ran.
        var version = pageVersion;
        try
        {
            var raw = e.WebMessageAsJson;
            // Oversized messages are dropped silently; 5,000,000 font bytes encode to about
            // 6,670,000 base64 characters, which fits under this limit.
            if (raw.Length > 8_000_000) return;
            // Every value must be a JSON string; a number or a nested object makes deserialization
            // throw, which is reported with the generic message.
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
            if (data is null || !data.TryGetValue("action", out var action)) return;
            requestId = data.GetValueOrDefault("requestId");
            if (requestId is not null)
            {
                // The throw happens before cancellation is set, so finally leaves the existing
                // entry for a duplicate id untouched.
                if (requests.Count >= 16 || requests.ContainsKey(requestId))
                    throw new InvalidOperationException("Có quá nhiều yêu cầu đang xử lý.");
                // Each tracked request gets its own 25-second timeout; untracked messages run with
                // no token.
                cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                requests.Add(requestId, cancellation);
            }
            var token = cancellation?.Token ?? CancellationToken.None;
            object? result = null;
            switch (action)
            {
                case "loginConfig":
                {
                    // Cleared first so that a failed login leaves no provider; if the page,
                    // shutdown state or token changed during the await, nothing is stored and no
                    // reply is sent.
                    sessionProvider = null;
                    var config = await cloud.GetAccountConfigAsync(Required(data, "tokenKey"), token);
                    if (version != pageVersion || shuttingDown || token.IsCancellationRequested) return;
                    sessionProvider = config.Provider;
                    result = new { ok = true, result = config.Result, provider = config.Provider }; break;
                }
                case "usageStatus":
                {
                    // Same lookup as loginConfig, but it leaves sessionProvider unchanged.
                    var config = await cloud.GetAccountConfigAsync(Required(data, "tokenKey"), token);
                    result = new { ok = true, result = config.Result, provider = config.Provider }; break;
                }
                case "speechSettings":
                {
                    var settings = AppSettings.Load();
                    if (sessionProvider is null) throw new InvalidOperationException("Vui lòng đăng nhập hoặc tải lại cấu hình SOLRAZO trước khi bắt đầu.");
                    result = new
                    {
                        provider = sessionProvider,
                        enhancementEnabled = AppSettings.EnhancementEnabled(settings),
                    };
                    break;
                }
                case "featureSettings":
                    result = new { enhancementEnabled = AppSettings.EnhancementEnabled(AppSettings.Load()) }; break;
                case "speechToken":
                    // Token and audio actions need the provider chosen at login; for example,
                    // speechToken fails while the session provider is gemini.
                    RequireSessionProvider("azure");
                    result = await cloud.GetSpeechTokenAsync(token); break;
                case "geminiToken":
                    RequireSessionProvider("gemini");
                    result = await cloud.GetGeminiTokenAsync(Required(data, "target"), Required(data, "phrases"), token, null,
                        Required(data, "source")); break;
                case "geminiAudio":
                    RequireSessionProvider("gemini");
                    // Produces no result, so a tracked request gets a reply whose result is null.
                    cloud.EnqueueGeminiAudio(Required(data, "data"), Required(data, "mimeType")); break;
                case "rewrite":
                    result = await cloud.RewriteAsync(Required(data, "systemMessage"), Required(data, "input"), token); break;
                case "cancelRequest":
                    // Cancels another pending request by its id, and an unknown id is ignored; the
                    // cancelled request sends its own error reply.
                    if (requests.TryGetValue(Required(data, "id"), out var target)) target.Cancel(); break;
                case "speak":
                    // The provider named by the page must equal the session provider and is then
                    // passed on as given.
                    if (Required(data, "provider") != sessionProvider)
                        throw new InvalidOperationException("Nhà cung cấp giọng đọc không khớp phiên nhận diện.");
                    cloud.Enqueue(Required(data, "text"), Required(data, "voice"), Required(data, "provider")); break;
                case "stopSpeaking": await cloud.StopSpeakingAsync(); break;
                // Current playback is stopped before the output device changes.
                case "setDevice": await cloud.StopSpeakingAsync(); cloud.SelectedDevice = Required(data, "deviceName"); break;
                case "toggleFullscreen":
                    isFullscreen = !isFullscreen;
                    WindowState = isFullscreen ? WindowState.Maximized : WindowState.Normal; break;
                case "toggleTopmost": Topmost = !Topmost; break;
                case "exitApp" or "exitAppLogin":
                    if (MessageBox.Show("Bạn có chắc muốn thoát?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        Close();
                    break;
                case "log": WriteLog(Required(data, "data")); break;
                case "textToFile":
                    var folder = Path.Combine(DataDirectory, "FILE_TEXT");
                    Directory.CreateDirectory(folder);
                    // Appends to one file per day, named by day, month and year, with each entry
                    // headed by a timestamp.
                    File.AppendAllText(Path.Combine(folder, $"FILE_TEXT_{DateTime.Now:dd-MM-yyyy}.TXT"),
                        $"{DateTime.Now:dd-MM-yyyy HH:mm:ss}{Environment.NewLine}{Required(data, "data")}{Environment.NewLine}");
                    break;
                case "saveFontFile":
                {
                    // GetFileName strips any directory part, so ../x.ttf is saved as x.ttf inside
                    // the font folder; the extension check ignores case.
                    var name = Path.GetFileName(Required(data, "fileName"));
                    if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !new[] { ".ttf", ".otf", ".woff", ".woff2", ".eot" }.Contains(Path.GetExtension(name).ToLowerInvariant()))
                        throw new InvalidOperationException("Định dạng font không hợp lệ.");
                    var encoded = Required(data, "data");
                    // Everything up to the first comma is dropped, so both a data URL and bare
                    // base64 work; with no comma, IndexOf returns -1 and the whole string is
                    // decoded.
                    var bytes = Convert.FromBase64String(encoded[(encoded.IndexOf(',') + 1)..]);
                    // Size is checked after decoding, and an existing font with the same name is
                    // overwritten.
                    if (bytes.Length > 5_000_000) throw new InvalidOperationException("Font tối đa 5 MB.");
                    File.WriteAllBytes(Path.Combine(FontDirectory, name), bytes);
                    // This notice is posted in addition to any rpcResult reply.
                    Post(new { type = "fontFileSaved", payload = name });
                    break;
                }
                case "openUrl" or "openUrlGuide":
                    // Only https links whose host exactly equals one of the two listed hosts are
                    // opened, in the default browser; anything else is ignored without an error.
                    if (Uri.TryCreate(Required(data, "url"), UriKind.Absolute, out var link) && link.Scheme == "https" &&
                        new[] { "guide.vendor-site.example", "vendor-site.example" }.Contains(link.Host))
                        Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
                    break;
            }
            // Only tracked requests get a success reply, and only while the page is unchanged;
            // fire-and-forget actions send nothing on success.
            if (requestId is not null && version == pageVersion && !shuttingDown) Post(new { type = "rpcResult", requestId, result });
        }
        catch (Exception ex)
        {
            WriteLog("Host request failed: " + ex.GetType().Name);
            // InvalidOperationException messages go to the page as they are; cancellations and
            // every other exception get fixed messages.
            var message = ex is InvalidOperationException ? ex.Message :
                ex is OperationCanceledException ? "Yêu cầu đã hủy hoặc quá thời gian chờ." : "Không thể xử lý yêu cầu dịch vụ.";
            if (version == pageVersion && !shuttingDown)
                Post(new { type = requestId is null ? "hostError" : "rpcResult", requestId, message });
        }
        finally
        {
            if (requestId is not null && cancellation is not null)
            {
                // Runs on every exit path, including the early return in loginConfig.
                requests.Remove(requestId);
                cancellation.Dispose();
            }
        }
    }

    private void RequireSessionProvider(string provider)
    {
        // A null sessionProvider fails every check.
        if (sessionProvider != provider) throw new InvalidOperationException("Yêu cầu dịch vụ không khớp nhà cung cấp của phiên hiện tại.");
    }

    private void CancelRequests()
    {
        // Only signals cancellation; each request's own finally removes and disposes its entry.
        foreach (var cancellation in requests.Values) cancellation.Cancel();
    }

    private void Post(object message)
    {
        // Nothing is posted once shutdown starts, because the WebView is disposed at its end.
        if (!shuttingDown) WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    internal static void WriteLog(string text)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            var path = Path.Combine(DataDirectory, "logs.txt");
            // The log rotates at 5,000,000 bytes into a single .previous file that replaces any
            // older one; I/O and access errors are swallowed so logging cannot fail its caller.
            if (File.Exists(path) && new FileInfo(path).Length > 5_000_000) File.Move(path, path + ".previous", true);
            // Each entry is cut to at most 4000 characters.
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {text[..Math.Min(text.Length, 4000)]}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Dragging starts only while the left button is down.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// A missing or null field comes back as an empty string instead of throwing.
    /// </summary>
    private static string Required(Dictionary<string, string> data, string name) => data.GetValueOrDefault(name) ?? "";
}
