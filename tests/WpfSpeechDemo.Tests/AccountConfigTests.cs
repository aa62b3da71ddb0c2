/*
 * Tests the account check in two ways: through CloudSpeechService.GetAccountConfigAsync, and by
 * calling SpeechAccountConfig.FetchAsync and ResolveProvider directly. Config builds the reply
 * JSON that most cases start from, and StubHttpHandler's Sent list shows whether a request went
 * out. Every path tested here ends in a refusal: a key the reply does not echo back, an
 * unsuccessful or expired reply, a blank key, a network failure, a failing status, and an unknown
 * tokenKey route.
 */
using System.Net;
using System.Text.Json;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// loginConfig and usageStatus: the account server is a licence check, so these tests only see it
/// refuse; none makes it pass.
/// </summary>
public class AccountConfigTests
{
    /// <summary>
    /// The defaults give a successful, active reply that ends far in the future, with tokenKeyMain
    /// set to "another-key"; callers vary only isSuccess and endSTL.
    /// </summary>
    private static string Config(bool isSuccess = true, string endSTL = "2999-01-01T00:00:00Z") =>
        JsonSerializer.Serialize(new
        {
            isSuccess,
            result = new { isActive = true, remaining = 3600, endSTL, taskId = "7", tokenKey = "Azure", tokenKeyMain = "another-key" },
        });

    [Fact]
    public async Task LoginAsksTheAccountServerAndRefusesAKeyItDoesNotEcho()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, Config());
        await using var cloud = new CloudSpeechService(new HttpClient(handler));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.GetAccountConfigAsync("login key", CancellationToken.None));

        // The reply echoes "another-key" rather than the "login key" that was sent, so the refusal
        // names tokenKeyMain.
        Assert.Contains("tokenKeyMain", error.Message);
        var (request, _) = Assert.Single(handler.Sent);
        Assert.Equal(HttpMethod.Get, request.Method);
        // The key travels in the query string, percent-encoded, so the space in "login key"
        // becomes %20.
        Assert.Equal("https://endpoint.example/FMSmartTranslationConfig/GetSmartTranslationConfig?tokenKey=login%20key", request.RequestUri!.AbsoluteUri);
    }

    [Theory]
    [InlineData(false, "2999-01-01T00:00:00Z", "Key đăng nhập không hợp lệ")]
    [InlineData(true, "2000-01-01T00:00:00Z", "hết hạn")]
    public async Task RefusesAConfigThatIsNotSuccessfulOrHasExpired(bool isSuccess, string endSTL, string expected)
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, Config(isSuccess, endSTL));
        // The key passed matches the reply's tokenKeyMain, so each row is refused by its isSuccess
        // or endSTL value and not by a key mismatch.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SpeechAccountConfig.FetchAsync(new HttpClient(handler), "another-key", CancellationToken.None));
        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public async Task RefusesABlankKeyWithoutAskingTheServer()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, Config());
        await Assert.ThrowsAsync<InvalidOperationException>(() => SpeechAccountConfig.FetchAsync(new HttpClient(handler), "  ", CancellationToken.None));
        // A whitespace-only key is rejected before the handler is called.
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task ReportsANetworkFailureAndAFailingStatus()
    {
        // A thrown HttpRequestException and a 503 reply both surface as InvalidOperationException;
        // for the reply, the status number appears in brackets.
        var offline = new StubHttpHandler(_ => throw new HttpRequestException("offline"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SpeechAccountConfig.FetchAsync(new HttpClient(offline), "key", CancellationToken.None));
        Assert.Contains("Không kết nối được", error.Message);

        var failing = new StubHttpHandler(HttpStatusCode.ServiceUnavailable);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => SpeechAccountConfig.FetchAsync(new HttpClient(failing), "key", CancellationToken.None));
        Assert.Contains("(503)", error.Message);
    }

    /// <summary>
    /// The property name matches regardless of case, and the value is trimmed and lower-cased; a
    /// null, blank or absent tokenKey falls back to azure.
    /// </summary>
    [Theory]
    [InlineData("""{"tokenKey":"Azure"}""", "azure")]
    [InlineData("""{"tokenkey":"Gemini"}""", "gemini")]
    [InlineData("""{"tokenKey":" Gemini "}""", "gemini")]
    [InlineData("""{"tokenKey":null}""", "azure")]
    [InlineData("""{"tokenKey":"  "}""", "azure")]
    [InlineData("""{}""", "azure")]
    public void ResolvesTheSpeechRoute(string result, string provider)
    {
        using var document = JsonDocument.Parse(result);
        Assert.Equal(provider, SpeechAccountConfig.ResolveProvider(document.RootElement));
    }

    [Theory]
    [InlineData("""{"tokenKey":"OpenAI"}""")]
    [InlineData("""{"tokenKey":5}""")]
    public void RefusesAnUnknownSpeechRoute(string result)
    {
        using var document = JsonDocument.Parse(result);
        // A name other than azure or gemini, or a value that is not a string, throws instead of
        // falling back.
        Assert.Throws<InvalidOperationException>(() => SpeechAccountConfig.ResolveProvider(document.RootElement));
    }
}
