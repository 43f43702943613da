/*
 * Passes the StateChanged events of every injected state provider through one StateChanged event,
 * with the original sender and change object. Consumers therefore subscribe once instead of once
 * per provider. The subscriptions are made in the constructor and never removed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class StateManager : IStateManager
    {
        private ILogger _logger;
        private IList<IStateProvider> _stateProviders;

        public StateManager(ILogger<StateManager> logger, IList<IStateProvider> stateProviders)
        {
            _logger = logger;
            _stateProviders = stateProviders;
            foreach (var p in _stateProviders)
            {
                p.StateChanged += Provider_StateChanged;
            }
        }

        private void Provider_StateChanged(object sender, TrackingStateChange e)
        {
            StateChanged?.Invoke(sender, e);
        }

        public event EventHandler<TrackingStateChange> StateChanged;
    }
}
