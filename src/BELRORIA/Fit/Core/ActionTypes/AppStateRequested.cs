/*
 * Action that carries no payload beyond its sender's Source. The parameterless constructor leaves
 * Source unset, and the other constructor assigns it.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [Serializable]
    [PipeAction ("AppStateRequested")]
    
    public class AppStateRequested : ActionBase
    {
        public AppStateRequested () { }

        public AppStateRequested (string source) {
            this.Source = source;
        }
    }
}
