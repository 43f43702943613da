using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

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
