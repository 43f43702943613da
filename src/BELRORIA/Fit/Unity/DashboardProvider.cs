/*
 * Dashboard provider whose open and close calls do nothing, so no dashboard is ever shown.
 */
using BELRORIA.Fit.Core.Interfaces;

namespace BELRORIA.Fit.Unity
{
    public class DashboardProvider : IDashboardProvider
    {
        public void CloseDashboard()
        {
            
        }

        public void ShowDashboard()
        {
            
        }
    }
}
