/*
 * Manages the account list: logs users in and out, finds one by uid with a Try pattern, updates
 * bio data and signals list syncs.
 */
using System;
using BELRORIA.Fit.Core.Models;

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
