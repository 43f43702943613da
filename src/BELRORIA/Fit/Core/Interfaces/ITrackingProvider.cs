/*
 * Raw sample source for one VR system, which can be started and stopped.
 */
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ITrackingProvider
    {
        VRSystemType SystemType { get; }
        bool IsTracking { get; }
        TrackingSample GetSample();
        void StartTracking();
        void StopTracking();
    }
}
