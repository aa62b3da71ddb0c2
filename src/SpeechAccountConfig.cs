/*
 * Fetches the account's speech configuration for a login key, validates it, and picks the speech
 * provider it names. FetchAsync sends the key as a query parameter, turns transport, status and
 * JSON failures into InvalidOperationException, and checks activity, remaining time, expiry,
 * taskId and that tokenKeyMain matches the key. Only then does it call ResolveProvider and return
 * the provider with a detached copy of the result object.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
namespace WpfSpeechDemo
{
internal sealed record SpeechAccountConfig(string Provider, JsonElement Result)
{
internal static string ResolveProvider(JsonElement result)
{
// Operator precedence makes this (neither spelling found) or (value is JSON null); the lowercase
// spelling is tried only when "tokenKey" is absent.
if (!result.TryGetProperty("tokenKey", out var modelToken) && !result.TryGetProperty("tokenkey", out modelToken) ||
modelToken.ValueKind == JsonValueKind.Null)
{
// Configs that do not name a speech route default to Azure.
return "azure";
}
if (modelToken.ValueKind != JsonValueKind.String)
throw new InvalidOperationException("Config SOLRAZO: result.tokenKey phải là Azure hoặc Gemini.");
// The value is trimmed and lowercased, so " Gemini " yields "gemini", and an empty or
// whitespace-only string falls back to "azure".
return modelToken.GetString()?.Trim().ToLowerInvariant() switch
{
null or "" => "azure",
"azure" or "gemini" => modelToken.GetString()!.Trim().ToLowerInvariant(),
_ => throw new InvalidOperationException("Config SOLRAZO: result.tokenKey chỉ hỗ trợ Azure hoặc Gemini.")
};
}
internal static async Task<SpeechAccountConfig> FetchAsync(
HttpClient http,
string loginKey,
CancellationToken cancellation)
{
// Blank keys and keys over 2000 characters are rejected before any request is built.
if (string.IsNullOrWhiteSpace(loginKey) || loginKey.Length > 2000)
throw new InvalidOperationException("Vui lòng nhập key đăng nhập SOLRAZO hợp lệ.");
using var request = new HttpRequestMessage(HttpMethod.Get,
"https://endpoint.example/FMSmartTranslationConfig/GetSmartTranslationConfig?tokenKey=" +
Uri.EscapeDataString(loginKey));
HttpResponseMessage sent;
try
{
// Only HttpRequestException is translated, so cancellation surfaces unchanged as
// OperationCanceledException.
sent = await http.SendAsync(request, cancellation).ConfigureAwait(false);
}
catch (HttpRequestException)
{
throw new InvalidOperationException("Không kết nối được máy chủ cấu hình SOLRAZO. Kiểm tra mạng rồi thử lại.");
}
using HttpResponseMessage response = sent;
if (!response.IsSuccessStatusCode)
throw new InvalidOperationException($"Không lấy được cấu hình SOLRAZO ({(int)response.StatusCode}).");
try
{
using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
JsonElement root = document.RootElement;
// isSuccess must be the JSON literal true; a string "true" fails this check.
if (root.ValueKind != JsonValueKind.Object ||
!root.TryGetProperty("isSuccess", out var ok) || ok.ValueKind != JsonValueKind.True ||
!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
{
throw new InvalidOperationException("Key đăng nhập không hợp lệ hoặc máy chủ không trả về cấu hình.");
}
if (!result.TryGetProperty("isActive", out var active) || active.ValueKind != JsonValueKind.True)
throw new InvalidOperationException("Key đăng nhập đã tắt hoạt động.");
// Any finite number zero or above passes, while NaN, infinities, negatives or a non-numeric value
// fail.
if (!result.TryGetProperty("remaining", out var remaining) ||
remaining.ValueKind != JsonValueKind.Number ||
!remaining.TryGetDouble(out double remainingSeconds) ||
!double.IsFinite(remainingSeconds) ||
remainingSeconds < 0)
{
throw new InvalidOperationException("Đã hết thời gian sử dụng hoặc dữ liệu thời lượng không hợp lệ.");
}
// DateTimeOffset compares instants, so an offset-bearing end time is checked against UTC
// correctly.
if (!result.TryGetProperty("endSTL", out var endProp) ||
endProp.ValueKind != JsonValueKind.String ||
!DateTimeOffset.TryParse(endProp.GetString(), out var endSTL) ||
endSTL <= DateTimeOffset.UtcNow)
{
throw new InvalidOperationException("Key đăng nhập đã hết hạn hoặc thời hạn không hợp lệ.");
}
// ToString gives a number's raw text, so both "42" and 42 pass.
if (!result.TryGetProperty("taskId", out var task) ||
task.ValueKind is not (JsonValueKind.String or JsonValueKind.Number) ||
string.IsNullOrWhiteSpace(task.ToString()))
{
throw new InvalidOperationException("Cấu hình SOLRAZO thiếu taskId. Vui lòng đăng nhập lại.");
}
// tokenKey is the speech route/model (for example Azure) and tokenKeyMain
// echoes the login key.
if (!result.TryGetProperty("tokenKeyMain", out var tokenMain) ||
tokenMain.ValueKind != JsonValueKind.String ||
string.IsNullOrWhiteSpace(tokenMain.GetString()))
{
throw new InvalidOperationException("Config SOLRAZO thiếu tokenKeyMain là key đăng nhập thật.");
}
// Ordinal and untrimmed: the key must match tokenKeyMain exactly, including case and spaces.
if (!string.Equals(tokenMain.GetString(), loginKey, StringComparison.Ordinal))
throw new InvalidOperationException("Vui lòng đăng nhập bằng tokenKeyMain. tokenKey trong config chỉ là tên model.");
// Clone is required because the document is disposed when this block exits and the original
// element would then be unusable.
return new SpeechAccountConfig(
ResolveProvider(result),
result.Clone());
}
catch (JsonException)
{
throw new InvalidOperationException("Máy chủ SOLRAZO trả về cấu hình không hợp lệ.");
}
}
}
}
