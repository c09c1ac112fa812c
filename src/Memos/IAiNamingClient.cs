/*
 * Asks for an AI naming suggestion asynchronously; the endpoint and API key are optional and given
 * on each call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace selvanex.App.Memos;

public interface IAiNamingClient
{
    Task<AiNamingCallResult> SuggestAsync(AiNamingRequest request, string? endpoint, string? apiKey, CancellationToken cancellationToken);
}
