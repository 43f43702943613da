/*
 * Read-only settings for a remote API: login and token endpoint URLs, root URLs for REST,
 * WebSockets and widgets, and an API key.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IBelroriaApiConfig
    {
        string GoogleLoginUrl { get; }
        string GoogleAuthProviderLoginUrl { get; }
        string GoogleTokenUrl { get; }
        string GoogleCustomTokenUrl { get; }
        string RootUrl { get; }
        string ApiKey { get; }
        string WebSocketsRootUrl { get; }
        string WidgetRootUrl { get; }
    }
}
