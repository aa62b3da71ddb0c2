/*
 * Checks that GetSpeechTokenAsync, under this project's settings, throws InvalidOperationException
 * with the AzureRegion message and that the handler records no request, so the region is refused
 * before anything is sent.
 */
using System.Net;

namespace WpfSpeechDemo.Tests;

public class SpeechTokenRegionTests
{
    [Fact]
    public async Task ARegionThatIsNotAHostNamePartIsRefusedBeforeAnyRequest()
    {
        var handler = new StubHttpHandler(HttpStatusCode.OK, "sts-token");
        await using var cloud = new CloudSpeechService(new HttpClient(handler));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.GetSpeechTokenAsync(CancellationToken.None));
        Assert.Equal("AzureRegion không hợp lệ.", error.Message);
        Assert.Empty(handler.Sent);
    }
}
