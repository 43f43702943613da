using BELRORIA.Fit.Core.Interfaces;

namespace BELRORIA.Fit.Unity;

/// <summary>
/// A single object serves three config interfaces. Every value is a constant expression.
/// </summary>
public class UnityConfig : IBelroriaApiConfig, ITrackingConfig, IDashboardConfig
{
    public string GoogleLoginUrl => "https://www.googleapis.com/identitytoolkit/v3/relyingparty/verifyPassword";
    public string GoogleAuthProviderLoginUrl => "https://identitytoolkit.googleapis.com/v1/accounts:signInWithIdp";
    public string GoogleTokenUrl => "https://securetoken.googleapis.com/v1/token";
    public string GoogleCustomTokenUrl => "https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken";
    public string RootUrl => "https://backend.example";
    public string ApiKey => "YOUR_API_KEY";
    public string WebSocketsRootUrl => "https://websocket.example";
    public string WidgetRootUrl => "https://storage.googleapis.com/example-project.appspot.com/widgets/";
    /// <summary>
    /// 14 ms between samples is about 71 samples per second (1000 / 14).
    /// </summary>
    public int TrackingSampleMilliseconds => 14;
    /// <summary>
    /// 10000 ms is 10 seconds.
    /// </summary>
    public int CalorieActivityDurationMilliseconds => 10000;
    
    public string DashboardUrl => "https://app.example/";

}
