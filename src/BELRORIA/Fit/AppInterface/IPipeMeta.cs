using System;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.AppInterface
{
    /// <summary>
    /// An app UI interface whose messages cross a pipe to another process.
    /// </summary>
    public interface IPipeMeta : IAppUIInterface, IDisposable
    {
        bool IsConnected { get; }
        event EventHandler ConnectedAsClient;
        void Subscribe(Action<IAppUIInterface, ActionBase> handler);
    }
}
