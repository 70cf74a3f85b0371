/*
 * Attaches a bearer token to each outgoing request and inspects 401 and 403 replies. For either
 * status it reads the error code and invalidates the token. Only the credential-required and
 * revoked codes become an exception; other rejections reach the caller unchanged.
 */
using System.Net.Http.Headers;

namespace pelvelia.Infrastructure;

/// <summary>
/// Adds the PC token and throws <see cref="PcCredentialRequiredException"/>
/// when a 401/403 response carries the canonical PC credential error.
/// </summary>
internal sealed class PcCredentialHandler : DelegatingHandler
{
    private readonly PcCredentialService _credentials;
    public PcCredentialHandler(PcCredentialService credentials, HttpMessageHandler inner) : base(inner)
    {
        _credentials = credentials;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await _credentials.GetBearerTokenAsync();
        // Overwrites any Authorization header the caller already set.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode is not
            (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden))
        {
            return response;
        }
        var errorCode = await PcCredentialService.ReadErrorCodeAsync(response);
        // Runs for every 401 or 403, even when the response is then returned.
        _credentials.InvalidateToken();
        if (errorCode is PcCredentialService.CredentialRequiredCode or PcCredentialService.RevokedCode)
        {
            // The exception replaces the response, so nothing else would dispose it.
            response.Dispose();
            throw new PcCredentialRequiredException(_credentials, errorCode == PcCredentialService.RevokedCode);
        }
        return response;
    }
}
