/*
 * Serializable pipe action that carries a source and a custom token, the same payload shape as
 * LoginWithCustomToken but registered under its own pipe name.
 */
using System;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(RunServicesAndLogin))]
    public class RunServicesAndLogin : ActionBase
    {
        public RunServicesAndLogin() { }
        public RunServicesAndLogin(string source, string customToken) : this()
        {
            Source = source;
            CustomToken = customToken;
        }
        public string CustomToken { get; set; }
    }
}
