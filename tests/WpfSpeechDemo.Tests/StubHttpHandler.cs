using System.Net;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// Answers every request with the given reply and keeps what was sent, body included, so no test
/// reaches the network.
/// </summary>
internal sealed class StubHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    internal StubHttpHandler(HttpStatusCode status, string body = "")
        : this(_ => new HttpResponseMessage(status) { Content = new StringContent(body) }) { }

    internal List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return reply(request);
    }
}
