/*
 * Two plain events, one for runtime start and one for runtime stopping.
 */
using System;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IUnityVRManager
    {
        event EventHandler RuntimeStarted;
        event EventHandler RuntimeStopping;
    }
}
