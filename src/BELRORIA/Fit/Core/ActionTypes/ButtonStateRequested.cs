/*
 * Payload-free action that identifies only its sender through Source. The parameterless
 * constructor leaves Source unset, and the string constructor assigns it.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [Serializable]
    [PipeAction ("ButtonStateRequested")]
    
    public class ButtonStateRequested : ActionBase
    {
        public ButtonStateRequested () { }

        public ButtonStateRequested (string source) {
            this.Source = source;
        }
        
    }
}
