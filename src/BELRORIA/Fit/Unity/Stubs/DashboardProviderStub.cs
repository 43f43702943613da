/*
 * Meets the dashboard interface with show and close calls that do nothing.
 */
namespace BELRORIA.Fit.Unity.Stubs
{
    using BELRORIA.Fit.Core.Interfaces;

    public class DashboardProviderStub : IDashboardProvider
    {
        public void CloseDashboard()
        {
        }

        public void ShowDashboard()
        {
        }
    }
}
