/*
 * Overlay manager that shows nothing: both state flags stay false, and every method, including
 * enabling the overlay or showing a notification, ignores its arguments and returns at once.
 */
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class PsuedoOverlayManager : IOverlayManager
    {
        public bool IsOverlayShown => false;

        public bool IsOverlayEnabled => false;

        public void DisableOverlay(bool immediately = false)
        {
        }

        public void EnableOverlay(OverlaySettings settings)
        {
        }

        public void HideNotification()
        {
        }

        public void SetButtonStateProvider(IButtonStateProvider buttons)
        {
        }
        public void ShowNotification(OverlayNotification notification)
        {
        }
    }
}
