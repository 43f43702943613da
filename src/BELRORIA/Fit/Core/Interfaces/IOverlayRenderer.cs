/*
 * Renders a status update, with an optional notification, into an untyped object.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IOverlayRenderer
    {
        event EventHandler OverlayResourcesUpdated;
        object RenderOverlay(OverlayStatusUpdate statusUpdate, OverlayNotification notification = null);
    }
}
