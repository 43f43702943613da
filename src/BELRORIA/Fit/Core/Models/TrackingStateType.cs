/*
 * Tracking state transitions: resume, suspend and shutting down.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum TrackingStateType
    {
        Resume,
        Suspend,
        ShuttingDown
    }
}
