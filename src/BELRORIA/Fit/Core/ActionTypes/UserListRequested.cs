/*
 * Serializable pipe action, tagged with its class name, with no payload beyond the inherited
 * Source string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(UserListRequested))]
    public class UserListRequested : ActionBase
    {
        public UserListRequested() { }

        public UserListRequested(string source) : this()
        {
            Source = source;
        }
    }
}
