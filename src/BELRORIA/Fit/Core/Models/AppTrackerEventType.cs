/*
 * Tracker event kinds; AppLaunched is the only one defined.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum AppTrackerEventType
    {
        AppLaunched
    }
}
