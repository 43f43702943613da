/*
 * Exposes one setting, the dashboard URL.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IDashboardConfig
    {
        string DashboardUrl { get; }
    }
}
