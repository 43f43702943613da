/*
 * Holds the injected VR runtimes, tracking providers and button-state providers, and finds each
 * one by VRSystemType. The constructor subscribes to the start and stopping events of every
 * runtime. It re-raises them as RuntimeStarted and RuntimeStopped with that runtime's system type,
 * so listeners subscribe once instead of once per runtime. Start and Stop only ask each runtime to
 * begin or end watching. The event subscriptions are made once, at construction, and are never
 * removed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class RuntimeManager : IRuntimeManager
    {
        private IList<IVRRuntime> _runtimes;
        private IList<ITrackingProvider> _trackingProviders;
        private IList<IButtonStateProvider> _buttonStateProviders;
        private ILogger _logger;

        public RuntimeManager(ILogger<RuntimeManager> logger, IList<IVRRuntime> runtimes, IList<ITrackingProvider> trackingProviders, IList<IButtonStateProvider> buttonStateProviders)
        {
            _logger = logger;
            _runtimes = runtimes;
            _trackingProviders = trackingProviders;
            _buttonStateProviders = buttonStateProviders;
            _logger.LogInformation("Adding handlers to runtimes");
            foreach(var r in _runtimes)
            {
                // The lambda captures the foreach variable r, which is fresh on each iteration, so
                // each handler reports the SystemType of its own runtime.
                r.RuntimeStarted += (object sender, EventArgs args) =>
                {
                    RuntimeStarted_Handler(r.SystemType);
                };
                // The runtime's stopping event is passed on through RuntimeStopped, not through a
                // separate "stopping" event.
                r.RuntimeStopping += (object sender, EventArgs args) =>
                {
                    RuntimeStopped_Handler(r.SystemType);
                };
            }
        }

        /// <summary>
        /// False when the runtime list is empty.
        /// </summary>
        public bool AnyRuntimesActive => _runtimes.Any(x => x.IsRunning);

        public IVRRuntime FirstActiveRuntimeOrDefault()
        {
            // When several runtimes are running, list order decides which one is returned; null
            // when none is running.
            return _runtimes.FirstOrDefault(x => x.IsRunning);
        }

        public IVRRuntime GetRuntime(VRSystemType type)
        {
            // When several runtimes share a type, the first in the injected list wins. A missing
            // type throws rather than returning null, unlike FirstActiveRuntimeOrDefault.
            var r = _runtimes.FirstOrDefault(x => x.SystemType == type);
            if(r == null)
            {
                throw new Exception(string.Format("Runtime {0} not found", type));
            }
            return r;
        }

        public ITrackingProvider GetTrackingProvider(VRSystemType type)
        {
            // Same lookup rule as GetRuntime: the first match wins and a missing type throws.
            var tp =  _trackingProviders.FirstOrDefault(x => x.SystemType == type);
            if(tp == null)
            {
                throw new Exception(string.Format("Unable to find a tracking provider for {0}", type));
            }
            return tp;
        }

        public IButtonStateProvider GetButtonStateProvider(VRSystemType type)
        {
            // Same lookup rule as GetRuntime: the first match wins and a missing type throws.
            var bsp = _buttonStateProviders.FirstOrDefault(x => x.SystemType == type);
            if(bsp == null)
            {
                throw new Exception(string.Format("Unable to find a button state provider for {0}", type));
            }
            return bsp;
        }

        private void RuntimeStarted_Handler(VRSystemType systemType)
        {
            RuntimeStarted?.Invoke(this, systemType);
        }
        public event EventHandler<VRSystemType> RuntimeStarted;

        private void RuntimeStopped_Handler(VRSystemType systemType)
        {
            RuntimeStopped?.Invoke(this, systemType);
        }
        public event EventHandler<VRSystemType> RuntimeStopped;

        public void Start()
        {
            _logger.LogInformation("Starting runtime monitors...");
            foreach(var r in _runtimes)
            {
                r.StartWatching();
            }
        }

        public void Stop()
        {
            _logger.LogInformation("Stopping runtime monitors...");
            foreach(var r in _runtimes)
            {
                r.StopWatching();
            }
        }
    }
}
