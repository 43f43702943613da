/*
 * Declares a startable, stoppable source of AppChanged events that can also be told the last
 * tracked app.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IAppTracker
    {
        event EventHandler<AppTrackerEventArgs> AppChanged;
        bool IsAvailable { get; }
        void Start();
        void Stop();
        void SetLastApp(TrackedAppInfo appInfo);
    }
}
