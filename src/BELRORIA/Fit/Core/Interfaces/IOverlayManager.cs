using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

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
