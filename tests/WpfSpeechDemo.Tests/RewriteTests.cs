/*
 * Tests Gemini rewriting. CloudSpeechService.RewriteAsync posts to generateContent for the
 * configured model, with the key in x-goog-api-key and the input as the first content part, then
 * joins the reply's parts that are not thoughts. GeminiTextService.ReadText refuses replies that
 * hold no finished text, failing statuses map to their own messages, and the static RewriteAsync
 * refuses an unfit model name or disabled enhancement before anything is sent.
 */
using System.Net;
using System.Text.Json;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// rewrite: one generateContent request to Gemini for the configured text model.
/// </summary>
public class RewriteTests
{
    [Fact]
    public async Task RewriteReturnsTheTextWithoutThoughts()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, """
            {"candidates":[{"finishReason":"STOP","content":{"parts":[
              {"text":"suy nghĩ","thought":true},{"text":"Bản dịch "},{"text":"đã chỉnh."}]}}]}
            """);
        await using var cloud = new CloudSpeechService(new HttpClient(handler));

        // The part marked thought is dropped, and the remaining two texts are joined as they
        // stand.
        Assert.Equal("Bản dịch đã chỉnh.", await cloud.RewriteAsync("Chỉnh văn phong", "ban dich", CancellationToken.None));

        var (request, body) = Assert.Single(handler.Sent);
        // Both the model in the path and the key header come from the embedded test settings.
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/gemini-3.1-flash-lite:generateContent", request.RequestUri!.AbsoluteUri);
        Assert.Equal("test-gemini-key", Assert.Single(request.Headers.GetValues("x-goog-api-key")));
        using var sent = JsonDocument.Parse(body);
        Assert.Equal("ban dich", sent.RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString());
    }

    /// <summary>
    /// Each row throws with its own message: no candidates, a MAX_TOKENS finish, a SAFETY finish, a
    /// null finishReason with no content, and parts that are all thoughts or not strings.
    /// </summary>
    [Theory]
    [InlineData("""{}""", "không trả về kết quả")]
    [InlineData("""{"candidates":[{"finishReason":"MAX_TOKENS"}]}""", "giới hạn token")]
    [InlineData("""{"candidates":[{"finishReason":"SAFETY"}]}""", "không hoàn tất")]
    [InlineData("""{"candidates":[{"finishReason":null}]}""", "nội dung rỗng")]
    [InlineData("""{"candidates":[{"content":{"parts":[{"text":"x","thought":true},{"text":5}]}}]}""", "nội dung rỗng")]
    public void ReadTextRefusesWhatIsNotAFinishedText(string response, string expected)
    {
        using var document = JsonDocument.Parse(response);
        var error = Assert.Throws<InvalidOperationException>(() => GeminiTextService.ReadText(document.RootElement));
        Assert.Contains(expected, error.Message);
    }

    /// <summary>
    /// 401 has a message of its own, another 4xx such as 418 gets the general refusal, and 502 gets
    /// the server-error message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "(401): API key không hợp lệ")]
    [InlineData((HttpStatusCode)418, "(418): yêu cầu bị từ chối")]
    [InlineData(HttpStatusCode.BadGateway, "(502): dịch vụ gặp lỗi tạm thời")]
    public async Task AFailingStatusGivesItsMessage(HttpStatusCode status, string expected)
    {
        await using var cloud = new CloudSpeechService(new HttpClient(new StubHttpHandler(status)));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.RewriteAsync("s", "x", CancellationToken.None));
        Assert.Contains(expected, error.Message);
    }

    [Theory]
    [InlineData("GeminiTextModel", "gpt-4o", "GeminiTextModel không hợp lệ")]
    [InlineData("GeminiTextModel", "gemini-x/../y", "GeminiTextModel không hợp lệ")]
    [InlineData("EnableGeminiEnhancement", "false", "đang tắt")]
    public async Task RefusesAnUnfitModelOrDisabledEnhancementBeforeAnyRequest(string name, string value, string expected)
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK);
        // A key is present, so the refusal can only come from the varied model or flag entry.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["GeminiApiKey"] = "k", [name] = value };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => GeminiTextService.RewriteAsync(new HttpClient(handler), settings, "s", "x", CancellationToken.None));
        Assert.Contains(expected, error.Message);
        Assert.Empty(handler.Sent);
    }
}
