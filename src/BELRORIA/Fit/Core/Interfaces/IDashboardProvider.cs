/*
 * Something that can show and close a dashboard.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IDashboardProvider
    {
        void ShowDashboard();
        void CloseDashboard();
    }
}
