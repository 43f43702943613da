/*
 * Has one call that raises an app-change notification.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IUnityAppTracker
    {
        void InvokeAppChange();
    }
}
