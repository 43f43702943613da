/*
 * Two int timing settings, both named in milliseconds.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ITrackingConfig
    {
        int TrackingSampleMilliseconds { get; }
        int CalorieActivityDurationMilliseconds { get; }
    }
}
