namespace QUAVARIO.Tests;

/// <summary>Answers every request with the given reply and keeps the requests it was sent.</summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Requests.Add(request);
        return Task.FromResult(reply(request));
    }
}
