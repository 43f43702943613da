/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a
 * UserAuth object, stored by reference as given.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(LoginWithUserAuth))]
    public class LoginWithUserAuth : ActionBase
    {
        public LoginWithUserAuth() { }

        public LoginWithUserAuth(string source, UserAuth userAuth) : this()
        {
            Source = source;
            UserAuth = userAuth;
        }
        public UserAuth UserAuth { get; set; }
    }
}
