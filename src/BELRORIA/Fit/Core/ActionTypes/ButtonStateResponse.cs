/*
 * Action pairing a ButtonState payload with the sender's Source. The two-argument constructor sets
 * both, while the parameterless one leaves them at their defaults for later assignment.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [Serializable]
    [PipeAction ("ButtonStateResponse")]
    
    public class ButtonStateResponse : ActionBase
    {
        public ButtonStateResponse () { }

        public ButtonStateResponse (string source, ButtonState buttonState) {
            this.Source = source;
            this.ButtonState = buttonState;
        }

        public ButtonState ButtonState { get; set; }

    }
}
