using BELRORIA.Fit.Core.Interfaces;

namespace BELRORIA.Fit.Unity;

/// <summary>
/// A single object serves three config interfaces. Every value is a constant expression, except
/// that the BELRORIA_SERVICE_URL setting moves every web address onto one server.
/// </summary>
public class UnityConfig : IBelroriaApiConfig, ITrackingConfig, IDashboardConfig
{
    /// <summary>
    /// With the BELRORIA_SERVICE_URL environment variable set (e.g. http://127.0.0.1:5080), a web
    /// address keeps its path and query but goes to that server; unset, it is returned as written.
    /// </summary>
    public static string Resolve(string url)
    {
        var server = System.Environment.GetEnvironmentVariable("BELRORIA_SERVICE_URL");
        if (string.IsNullOrEmpty(server)) return url;
        var path = new System.Uri(url).PathAndQuery;
        return server.TrimEnd('/') + (path == "/" && !url.EndsWith("/") ? "" : path);
    }

    public string GoogleLoginUrl => Resolve("https://www.googleapis.com/identitytoolkit/v3/relyingparty/verifyPassword");
    public string GoogleAuthProviderLoginUrl => Resolve("https://identitytoolkit.googleapis.com/v1/accounts:signInWithIdp");
    public string GoogleTokenUrl => Resolve("https://securetoken.googleapis.com/v1/token");
    public string GoogleCustomTokenUrl => Resolve("https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken");
    public string RootUrl => Resolve("https://backend.example");
    public string ApiKey => "YOUR_API_KEY";
    public string WebSocketsRootUrl => Resolve("https://websocket.example");
    public string WidgetRootUrl => Resolve("https://storage.googleapis.com/example-project.appspot.com/widgets/");
    /// <summary>
    /// 14 ms between samples is about 71 samples per second (1000 / 14).
    /// </summary>
    public int TrackingSampleMilliseconds => 14;
    /// <summary>
    /// 10000 ms is 10 seconds.
    /// </summary>
    public int CalorieActivityDurationMilliseconds => 10000;
    
    public string DashboardUrl => Resolve("https://app.example/");

}
