/*
 * Adds async start and stop to the hooks, plus loading one plugin type given as a generic
 * argument.
 */
using System.Threading.Tasks;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IPluginManager : IPluginHooks
    {
        Task Start();
        Task Stop();
        void LoadPluginTypeExplicit<T>() where T : IBelroriaPlugin;
    }
}
