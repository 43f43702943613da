/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a custom
 * token string, both stored exactly as given.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(LoginWithCustomToken))]
    public class LoginWithCustomToken : ActionBase
    {
        public LoginWithCustomToken() { }

        public LoginWithCustomToken(string source, string customToken) : this()
        {
            Source = source;
            CustomToken = customToken;
        }
        public string CustomToken { get; set; }
    }
}
