/*
 * Serializable pipe action, tagged with its class name, that carries nothing but the inherited
 * Source string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(ViewPositionRequested))]
    public class ViewPositionRequested : ActionBase
    {
        public ViewPositionRequested() { }

        public ViewPositionRequested(string source) : this()
        {
            this.Source = source;
        }
    }
}
