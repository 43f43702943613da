/*
 * Pipe action type tagged LoginWithCustomToken, pairing a Source string with a CustomToken string.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("LoginWithCustomToken")]
public class LoginWithCustomToken : IActionBase
{
    /// <summary>
    /// With this constructor both strings stay null until their setters run.
    /// </summary>
    public LoginWithCustomToken() {}
    
    public LoginWithCustomToken(string source, string customToken)
    {
        Source = source;
        CustomToken = customToken;
    }

    public string Source { get; set; }
    
    public string CustomToken { get; set; }
}
