/*
 * Enables an overlay with settings, disables it (optionally at once) and wires in a button-state
 * provider.
 */
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IOverlayManager
    {
        bool IsOverlayShown { get; }
        bool IsOverlayEnabled { get; }
        void DisableOverlay(bool immediately = false);
        void EnableOverlay(OverlaySettings settings);
        void SetButtonStateProvider(IButtonStateProvider buttons);
    }
}
