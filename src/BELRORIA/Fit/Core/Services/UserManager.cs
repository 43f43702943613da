/*
 * Keeps signed-in user accounts in a concurrent dictionary keyed by lower-cased LocalId and
 * persists them as the "userAccounts" setting. The constructor loads the saved list, drops null
 * entries and entries without a LocalId, and merges ids that differ only in case, keeping the last
 * one. It then saves the cleaned list back. If loading fails at any point, the setting is deleted
 * and the manager starts empty. Login, logout and profile updates each re-save the whole list, but
 * only when something actually changed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Services
{
    public class UserManager : IUserManager
    {
        public event EventHandler SyncUserList;

        private ILogger _logger;
        private ISettingsProvider _settings;
        private ConcurrentDictionary<string, UserAuth> _userAccounts = new ConcurrentDictionary<string, UserAuth>();
        #region Constructor
        public UserManager(ILogger<UserManager> logger, ISettingsProvider settings)
        {
            _logger = logger;
            _settings = settings;
            try
            {
                // An empty list is passed as the default when the setting is absent.
                var users = _settings.GetSetting("userAccounts", new List<UserAuth>());
                // Iterates over a copy so that entries can be removed from users during the loop.
                foreach (var u in users.ToArray())
                {
                    if (u == null || string.IsNullOrEmpty(u.LocalId))
                    {
                        _logger.LogWarning("User detected with null uid, removing it from the user list!");
                        users.Remove(u);
                    }
                }
                // Later entries overwrite earlier ones whose ids match after lower-casing.
                _userAccounts = users.Aggregate(
                           new ConcurrentDictionary<string, UserAuth>(), (dict, u) =>
                       {
                           dict[u.LocalId.ToLower()] = u;
                           return dict;
                       });

                // Writes back the cleaned, de-duplicated list.
                SaveUserList();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An exception occurred while trying to read in user accounts list, deleting the setting!");
                _settings.DeleteSetting("userAccounts");
                _userAccounts = new ConcurrentDictionary<string, UserAuth>();
            }
        }
        /// <summary>
        /// A copy of the list
        /// </summary>
        public UserAuth[] UserAccountList
        {
            get
            {
                try
                {
                    // Returns a snapshot array; the UserAuth objects in it are the same instances
                    // held in the dictionary.
                    return _userAccounts.Values.ToArray();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "User accounts list was null!");
                    return new UserAuth[] { };
                }
            }
        }
        private void SaveUserList()
        {
            // Saves a snapshot of all values, passed through Distinct, as an array.
            _settings.SaveSetting("userAccounts", _userAccounts.Values.Distinct().ToArray());
        }

        #endregion

        /// <summary>
        /// Adds a user
        /// </summary>
        public void UserLogin(UserAuth user)
        {
            // Null users and empty ids are ignored.
            if (user == null || string.IsNullOrEmpty(user.LocalId)) return;
            var luid = user.LocalId.ToLower();

            // An id that is already stored, in any case, is neither replaced nor re-saved. New
            // users are stored as a clone, so later changes to the caller's object do not reach
            // the stored entry.
            if (!_userAccounts.ContainsKey(luid))
            {
                _userAccounts[luid] = user.Clone();
                _logger.LogInformation("User " + user.LocalId + " just logged in, saving user list!");
                SaveUserList();
            }
        }
        public void UserLogout(UserAuth user)
        {
            if (user == null || string.IsNullOrEmpty(user.LocalId)) return;
            UserAuth removed;
            // Removal is case-insensitive through lower-casing, and the list is saved only if an
            // entry was actually removed.
            if (_userAccounts.TryRemove(user.LocalId.ToLower(), out removed))
            {
                _logger.LogInformation("User " + removed.LocalId + " just logged out");
                SaveUserList();
            }
        }

        /// <summary>
        /// Returns whether a user is in the user list or not
        /// </summary>
        public bool TryGetUserAuthForUid(string uid, out UserAuth user)
        {
            user = null;
            // Null or empty uid returns false with user set to null.
            if (string.IsNullOrEmpty(uid)) return false;
            return _userAccounts.TryGetValue(uid.ToLower(), out user);
        }

        public bool UpdateUser(UserAuth user, BioData data)
        {
            UserAuth dbUser;
            // Copies the name and photo from data onto the stored object in place. It returns true
            // only when one of them changed and the list was saved; unknown users return false.
            if (TryGetUserAuthForUid(user.LocalId.ToLower(), out dbUser) && dbUser != null)
            {
                var save = false;
                if (dbUser.DisplayName != data.Name)
                {
                    dbUser.DisplayName = data.Name;
                    save = true;
                }
                if (dbUser.ProfilePicture != data.PhotoURL)
                {
                    dbUser.ProfilePicture = data.PhotoURL;
                    save = true;
                }
                if (save) {
                    _logger.LogInformation("User " + user.LocalId + " was just updated");
                    SaveUserList();
                    return true;
                }
            }
            return false;
        }
    }
}
