using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IBelroriaApiConfig
    {
        string GoogleLoginUrl { get; }
        string GoogleAuthProviderLoginUrl { get; }
        string GoogleTokenUrl { get; }
        string GoogleCustomTokenUrl { get; }
        string RootUrl { get; }
        string ApiKey { get; }
        string WebSocketsRootUrl { get; }
        string WidgetRootUrl { get; }
    }
}
