/*
 * Declares an action channel: handlers register per action type or globally, each gets the channel
 * and the action, and SendMessage pushes an action out.
 */
using System;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IAppUIInterface
    {
        void RegisterTypeReceiver<T>(Action<IAppUIInterface, T> handler) where T : ActionBase;
        void UnregisterTypeReceiver<T>(Action<IAppUIInterface, T> handler) where T : ActionBase;
        void RegisterGlobalReceiver(Action<IAppUIInterface, ActionBase> handler);
        void UnregisterGlobalReceiver(Action<IAppUIInterface, ActionBase> handler);
        void SendMessage(ActionBase msg);
    }
}
