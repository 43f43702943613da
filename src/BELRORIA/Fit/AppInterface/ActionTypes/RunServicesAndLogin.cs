/*
 * Pipe action type tagged RunServicesAndLogin, holding a Source string and a CustomToken string,
 * the same two fields as LoginWithCustomToken.
 */
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("RunServicesAndLogin")]
public class RunServicesAndLogin : IActionBase
{
    public RunServicesAndLogin() {}
    
    public RunServicesAndLogin(string source, string customToken)
    {
        Source = source;
        CustomToken = customToken;
    }

    public string Source { get; set; }
    
    public string CustomToken { get; set; }
}
