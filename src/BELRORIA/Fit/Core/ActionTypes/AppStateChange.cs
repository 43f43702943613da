/*
 * Action message carrying an AppState together with the sender's Source. The parameterless
 * constructor leaves both unset, and the other constructor assigns both.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [Serializable]
    [PipeAction ("AppStateChange")]    
    public class AppStateChange : ActionBase
    {
        public AppStateChange () { }

        public AppStateChange (string source, AppState appState)
        {
            this.Source = source;
            this.AppState = appState;
        }

        public AppState AppState { get; set; }
    }
}
