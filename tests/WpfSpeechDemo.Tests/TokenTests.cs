/*
 * Tests the two token calls against the embedded test settings. GetSpeechTokenAsync posts to the
 * region's issueToken endpoint with the Azure key and returns the token text together with the
 * region. GetGeminiTokenAsync posts a single-use auth_tokens request that carries the live setup,
 * and returns the token name together with that setup. Each case reads the request back from the
 * handler's Sent list.
 */
using System.Net;
using System.Text.Json;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// speechToken and geminiToken, with the tests' settings (region westeurope, test keys).
/// </summary>
public class TokenTests
{
    [Fact]
    public async Task SpeechTokenIsIssuedForTheConfiguredRegion()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, "sts-token");
        await using var cloud = new CloudSpeechService(new HttpClient(handler));

        // Serializing the result pins its shape to exactly Token and Region, in that order.
        var result = JsonSerializer.Serialize(await cloud.GetSpeechTokenAsync(CancellationToken.None));

        // The token is the raw reply body, taken as text and not parsed as JSON.
        Assert.Equal("""{"Token":"sts-token","Region":"westeurope"}""", result);
        var (request, _) = Assert.Single(handler.Sent);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://westeurope.api.cognitive.microsoft.com/sts/v1.0/issueToken", request.RequestUri!.AbsoluteUri);
        Assert.Equal("test-azure-key", Assert.Single(request.Headers.GetValues("Ocp-Apim-Subscription-Key")));
    }

    [Theory]
    [InlineData("vi-VN", true)]
    [InlineData("en-US", false)]
    public async Task GeminiTokenCarriesTheLiveSetup(string source, bool sameLanguage)
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, """{"name":"auth_tokens/abc"}""");
        await using var cloud = new CloudSpeechService(new HttpClient(handler));

        // The arguments are: target language, extra instruction text, cancellation token, null in
        // the fourth place, then source language.
        var result = JsonSerializer.SerializeToElement(await cloud.GetGeminiTokenAsync("vi", "AI = trí tuệ nhân tạo", CancellationToken.None, null, source));

        Assert.Equal("auth_tokens/abc", result.GetProperty("Token").GetString());
        var setup = result.GetProperty("Setup");
        Assert.Equal("models/gemini-3.5-live-translate-preview", setup.GetProperty("model").GetString());
        var speech = setup.GetProperty("generationConfig").GetProperty("speechConfig");
        Assert.Equal("vi", speech.GetProperty("languageCode").GetString());
        // sameLanguage is true when the source "vi-VN" shares the target's "vi", and false for
        // "en-US".
        Assert.Equal(sameLanguage, speech.GetProperty("sameLanguage").GetBoolean());
        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/auth_tokens", request.RequestUri!.AbsoluteUri);
        Assert.Equal("test-gemini-key", Assert.Single(request.Headers.GetValues("x-goog-api-key")));
        using var sent = JsonDocument.Parse(body);
        // uses set to 1 makes the issued token single-use, and the extra text is appended at the
        // end of the system instruction.
        Assert.Equal(1, sent.RootElement.GetProperty("uses").GetInt32());
        var instruction = sent.RootElement.GetProperty("bidiGenerateContentSetup").GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString();
        Assert.EndsWith("AI = trí tuệ nhân tạo", instruction);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456789")]
    public async Task GeminiTokenRefusesABlankOrOverLongTargetBeforeAnyRequest(string target)
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, """{"name":"auth_tokens/abc"}""");
        await using var cloud = new CloudSpeechService(new HttpClient(handler));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.GetGeminiTokenAsync(target, "", CancellationToken.None));
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task GeminiTokenReportsAFailingStatus()
    {
        await using var cloud = new CloudSpeechService(new HttpClient(new StubHttpHandler(HttpStatusCode.Forbidden)));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.GetGeminiTokenAsync("vi", "", CancellationToken.None));
        // The 403 status number appears in brackets in the message.
        Assert.Contains("(403)", error.Message);
    }
}
