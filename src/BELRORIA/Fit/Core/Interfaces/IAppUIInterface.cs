using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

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
