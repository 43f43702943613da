/*
 * Serializable pipe action, tagged with its class name, that carries nothing but the inherited
 * Source string set by the second constructor.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UserPreferencesRequested))]
    public class UserPreferencesRequested : ActionBase
    {
        public UserPreferencesRequested() { }
        public UserPreferencesRequested(string source) : this()
        {
            this.Source = source;
        }
    }
}
