/*
 * Has only start and stop.
 */
namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IWebSocketReceiver
    {
        void Start();
        void Stop();
    }
}
