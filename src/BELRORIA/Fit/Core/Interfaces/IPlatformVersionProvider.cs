/*
 * Exposes the app identifier, app and SDK versions, and platform as strings.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IPlatformVersionProvider
    {
        string AppIdentifier { get; }
        string AppVersion { get; }
        string SdkVersion { get; }
        string Platform { get; }
    }
}
