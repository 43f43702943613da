/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a User
 * object stored by reference.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(SwitchToUser))]
    public class SwitchToUser : ActionBase
    {
        public SwitchToUser() { }

        public SwitchToUser(string source, User user) : this()
        {
            this.Source = source;
            this.User = user;
        }
        public User User { get; set; }
    }
}
