using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IUserManager
    {
        event EventHandler SyncUserList;
        UserAuth[] UserAccountList { get; }
        void UserLogin(UserAuth user);
        void UserLogout(UserAuth user);
        bool TryGetUserAuthForUid(string uid, out UserAuth user);
        bool UpdateUser(UserAuth user, BioData data);
    }
}
