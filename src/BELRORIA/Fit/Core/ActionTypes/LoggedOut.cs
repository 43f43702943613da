/*
 * Serializable pipe action, tagged with its class name, whose only payload is the inherited Source
 * string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(LoggedOut))]
    public class LoggedOut : ActionBase
    {
        public LoggedOut() { }

        public LoggedOut(string source) : this()
        {
            this.Source = source;
        }
    }
}
