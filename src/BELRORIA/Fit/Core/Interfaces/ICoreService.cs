/*
 * Service host with start, async stop, a status check and a forced save, plus events for when
 * services run and stop.
 */
using System;
using System.Threading.Tasks;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ICoreService
    {
        event EventHandler OnRunServices;
        event EventHandler OnStopServices;
        void Start();
        Task Stop(bool immediately = false, bool finalize = false);
        void CheckStatus();
        Task ForceImmediateSave();
    }
}
