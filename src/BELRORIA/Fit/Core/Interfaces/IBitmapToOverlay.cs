/*
 * Declares an overlay surface that draws a bitmap passed as object, shows and hides itself,
 * reports its state, accepts settings and raises RequestRedraw.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IBitmapToOverlay
    {
        event EventHandler RequestRedraw;
        bool AlwaysRenderOverlay { get; }
        bool IsOverlayShown { get; }
        void DrawBitmapToOverlay(object bitmap);
        void ShowOverlay();
        void HideOverlay();
        void Stop(bool immediately);
        void ConfigureOverlay(OverlaySettings settings);
    }
}
