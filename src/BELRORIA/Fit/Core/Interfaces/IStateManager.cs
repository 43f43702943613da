/*
 * Has a single event that carries TrackingStateChange values.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IStateManager
    {
        event EventHandler<TrackingStateChange> StateChanged;
    }
}
