/*
 * Watches one VR runtime, exposing its running state, a nullable standby flag, and start and
 * stopping events.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IVRRuntime
    {
        VRSystemType SystemType { get; }
        bool IsRunning { get; }
        bool? IsHmdInStandby { get; }
        event EventHandler RuntimeStarted;
        event EventHandler RuntimeStopping;
        void StartWatching();
        void StopWatching();
    }
}
