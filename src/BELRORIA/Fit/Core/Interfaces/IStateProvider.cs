/*
 * Declares the same StateChanged event shape as IStateManager.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IStateProvider
    {
        event EventHandler<TrackingStateChange> StateChanged;
    }
}
