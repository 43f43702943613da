/*
 * Startable, stoppable source of NSDMessage events.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface INSDReceiver
    {
        event EventHandler<NSDMessage> MessageReceived;
        void Start();
        void Stop();
    }
}
