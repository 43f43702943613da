/*
 * Action with no payload other than the sender's Source. The empty constructor leaves Source
 * unset, and the one-argument constructor sets it.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [Serializable]
    [PipeAction ("ApplicationClosing")]    
    public class ApplicationClosing : ActionBase
    {
        public ApplicationClosing () { }

        public ApplicationClosing (string source) {
            this.Source = source;
        }
    }
}
