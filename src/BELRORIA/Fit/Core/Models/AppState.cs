/*
 * Serializable app state whose overlay availability always reads true and whose UI version support
 * always reads 2.5, both getter-only.
 */
using System;
namespace BELRORIA.Fit.Core.Models
{
    [Serializable]
    public class AppState
    {
        public bool TrackingEnabled { get; set; }
        public bool IsOverlayAvailable { get => true; }
        public OverlaySettings OverlaySettings { get; set; }
        public AppType AppType { get; set; }
        public float AppUIVersionSupport { get => 2.5f; }
    }
}
