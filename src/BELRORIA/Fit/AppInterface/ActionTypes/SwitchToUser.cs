/*
 * Pipe action type tagged SwitchToUser, pairing a Source string with a User object.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.PipeData;

namespace BELRORIA.Fit.AppInterface.ActionTypes;

[System.Serializable]
[PipeAction("SwitchToUser")]
public class SwitchToUser : IActionBase
{
    public SwitchToUser() {}
    
    public SwitchToUser(string source, User user)
    {
        Source = source;
        User = user;
    }

    public string Source { get; set; }
    
    public User User { get; set; }
}
