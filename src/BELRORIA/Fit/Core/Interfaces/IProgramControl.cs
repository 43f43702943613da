/*
 * Restarts or exits the application and reports IsDying.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IProgramControl
    {
        bool IsDying { get; }
        void RestartApplication();
        void ExitApplication();
    }
}
