/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a
 * UserPreferences object; the empty constructor leaves the preferences unset.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UserPreferencesChange))]
    public class UserPreferencesChange : ActionBase
    {
        public UserPreferencesChange() { }

        public UserPreferencesChange(string source, UserPreferences userPreferences) : this()
        {
            Source = source;
            UserPreferences = userPreferences;
        }
        public UserPreferences UserPreferences { get; set; }
    }
}
