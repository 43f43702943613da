/*
 * Generic receiver that raises MessageReceived with a payload of type T.
 */
using System;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IWebSocketMessageReceiver<T>
    {
        event EventHandler<T> MessageReceived;
    }
}
