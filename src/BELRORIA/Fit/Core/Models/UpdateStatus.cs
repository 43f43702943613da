/*
 * Whether an update is available; UpToDate is the default, value 0.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum UpdateStatus
    {
        UpToDate,
        UpdateAvailable
    }
}
