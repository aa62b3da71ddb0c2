/*
 * Sends one text-rewrite request to the Gemini generateContent endpoint and turns the outcome into
 * either the reply text or an InvalidOperationException carrying a user-facing message.
 * RewriteAsync checks input sizes, the enhancement setting and the model name, then posts the
 * system instruction and the input. It maps transport failures and HTTP status codes through Error
 * and hands the parsed JSON root to ReadText. ReadText accepts only the first candidate, rejects
 * unfinished replies and joins its non-thought text parts.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WpfSpeechDemo;

internal static class GeminiTextService
{
    internal static async Task<string> RewriteAsync(
        HttpClient http, Dictionary<string, string> settings, string system,
        string input, CancellationToken cancellation)
    {
        // Limits are counted in UTF-16 characters and are checked before settings are read or any
        // network call is made.
        if (input.Length > 100000 || system.Length > 20000)
            throw new InvalidOperationException("Nội dung quá dài. Vui lòng dùng tài liệu ngắn hơn.");
        if (!AppSettings.EnhancementEnabled(settings))
            throw new InvalidOperationException("Chỉnh văn phong bằng Gemini đang tắt trong cấu hình.");
        var requestedModel = settings.GetValueOrDefault("GeminiTextModel", "gemini-3.1-flash-lite").Trim();
        // The model name goes straight into the URL path, so only names starting with gemini- and
        // made of letters, digits, dots, underscores and hyphens pass; a slash or colon fails.
        if (!Regex.IsMatch(requestedModel, "^gemini-[a-zA-Z0-9._-]+$"))
            throw new InvalidOperationException("GeminiTextModel không hợp lệ. Điền tên model văn bản, ví dụ gemini-3.1-flash-lite.");
        using var request = new HttpRequestMessage(
            HttpMethod.Post, $"https://generativelanguage.googleapis.com/v1beta/models/{requestedModel}:generateContent");
        // The key travels in a request header rather than in the query string.
        request.Headers.Add("x-goog-api-key", AppSettings.Required(settings, "GeminiApiKey"));
        // maxOutputTokens caps the reply at 4096 tokens; a reply cut at that cap comes back with
        // finish reason MAX_TOKENS and is rejected in ReadText.
        request.Content = JsonContent.Create(new
        {
            systemInstruction = new { parts = new[] { new { text = system } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = input } } } },
            generationConfig = new { responseMimeType = "text/plain", maxOutputTokens = 4096 },
        });
        HttpResponseMessage response;
        // A cancellation that did not come from the caller's token is treated as the HttpClient
        // timeout; cancellation by the caller propagates unchanged as OperationCanceledException.
        try { response = await http.SendAsync(request, cancellation); }
        catch (HttpRequestException) { throw new InvalidOperationException("Gemini văn bản: không kết nối được máy chủ. Kiểm tra mạng hoặc proxy."); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new InvalidOperationException("Gemini văn bản: quá thời gian chờ. Thử tài liệu ngắn hơn hoặc thử lại."); }
        using (response)
        {
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(Error((int)response.StatusCode));
            try
            {
                // Only JsonException from parsing is translated here; exceptions thrown by
                // ReadText pass through with their own messages.
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                return ReadText(document.RootElement);
            }
            catch (JsonException) { throw new InvalidOperationException("Gemini văn bản: phản hồi không phải JSON hợp lệ."); }
        }
    }

    internal static string ReadText(JsonElement root)
    {
        // Anything other than an object with a non-empty candidates array is reported as no
        // result.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("candidates", out var candidates) ||
            candidates.ValueKind != JsonValueKind.Array ||
            candidates.GetArrayLength() == 0)
            throw new InvalidOperationException("Gemini văn bản không trả về kết quả. Nội dung có thể bị chặn; thử tài liệu khác.");
        var candidate = candidates[0];
        // Any finishReason other than STOP rejects the reply even if text is present, and
        // MAX_TOKENS gets its own message; an absent or null finishReason is accepted.
        if (candidate.TryGetProperty("finishReason", out var finish) && finish.GetString() is { } reason && reason != "STOP")
            throw new InvalidOperationException(
                reason == "MAX_TOKENS"
                    ? "Gemini văn bản: kết quả bị cắt vì giới hạn token. Chọn nội dung ngắn hơn."
                    : "Gemini văn bản không hoàn tất yêu cầu. Nội dung có thể bị chặn; thử tài liệu khác.");
        if (!candidate.TryGetProperty("content", out var content) ||
            !content.TryGetProperty("parts", out var parts) ||
            parts.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Gemini văn bản trả về nội dung rỗng.");
        // Parts marked thought true are dropped, as are parts without a string text; the rest are
        // joined with no separator and trimmed.
        var text = string.Concat(parts.EnumerateArray()
            .Where(part => !part.TryGetProperty("thought", out var thought) || thought.ValueKind != JsonValueKind.True)
            .Where(part => part.TryGetProperty("text", out var textValue) && textValue.ValueKind == JsonValueKind.String)
            .Select(part => part.GetProperty("text").GetString())).Trim();
        // Output that is only whitespace counts as empty.
        if (text.Length == 0) throw new InvalidOperationException("Gemini văn bản trả về nội dung rỗng.");
        return text;
    }

    /// <summary>
    /// Listed codes take priority over the &gt;= 500 arm; any other code, such as 408, falls to the
    /// generic message.
    /// </summary>
    internal static string Error(int status) => status switch
    {
        400 => "Gemini văn bản (400): key hoặc cấu hình yêu cầu không hợp lệ. Kiểm tra GeminiApiKey và GeminiTextModel.",
        401 => "Gemini văn bản (401): API key không hợp lệ, hết hạn hoặc bị thu hồi. Kiểm tra GeminiApiKey.",
        402 => "Gemini văn bản (402): yêu cầu bị từ chối. Kiểm tra cấu hình project trong Google AI Studio.",
        403 => "Gemini văn bản (403): API key/project chưa có quyền dùng model hoặc API này.",
        404 => "Gemini văn bản (404): model không tồn tại hoặc không khả dụng. Kiểm tra GeminiTextModel.",
        429 => "Gemini văn bản (429): vượt quota hoặc giới hạn tốc độ. Kiểm tra Usage/Rate limits trong Google AI Studio.",
        >= 500 => $"Gemini văn bản ({status}): dịch vụ gặp lỗi tạm thời. Thử lại sau.",
        _ => $"Gemini văn bản ({status}): yêu cầu bị từ chối. Kiểm tra cấu hình project trong Google AI Studio.",
    };
}
