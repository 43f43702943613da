/*
 * Manages several VR runtimes keyed by VRSystemType. It raises start and stop events, reports
 * whether any runtime is active, and looks up each runtime, its tracking provider and its button
 * provider.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IRuntimeManager
    {
        event EventHandler<VRSystemType> RuntimeStarted;
        event EventHandler<VRSystemType> RuntimeStopped;
        bool AnyRuntimesActive { get; }
        IVRRuntime FirstActiveRuntimeOrDefault();
        IVRRuntime GetRuntime(VRSystemType type);
        ITrackingProvider GetTrackingProvider(VRSystemType type);
        IButtonStateProvider GetButtonStateProvider(VRSystemType type);
        void Start();
        void Stop();
    }
}
