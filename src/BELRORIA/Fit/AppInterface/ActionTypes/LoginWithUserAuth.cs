/*
 * Pipe action type tagged LoginWithUserAuth, pairing a Source string with a UserAuth object.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("LoginWithUserAuth")]
public class LoginWithUserAuth : IActionBase
{
    public LoginWithUserAuth() {}
    
    public LoginWithUserAuth(string source, UserAuth userAuth)
    {
        Source = source;
        // The UserAuth reference is kept as given, and a null argument is stored without any
        // check.
        UserAuth = userAuth;
    }

    public string Source { get; set; }
    
    public UserAuth UserAuth { get; set; }
}
