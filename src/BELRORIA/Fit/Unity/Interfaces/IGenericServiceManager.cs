/*
 * Declares the services a Unity game calls on. It covers login by Google, shortcode or email, user
 * switching and logout, workout metadata and ending, overlay pause and resume, and shutdown
 * through PreDispose. The request methods return nothing. The events carry user lists, login
 * state, overlay updates, preferences and widget apps, and the properties hold the current values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;
using BELRORIA.Fit.Unity.Utilities;

namespace BELRORIA.Fit.Unity.Interfaces
{
    /// <summary>
    /// What the game side asks of the services, whether they run in this process or in the desktop
    /// client.
    /// </summary>
    public interface IGenericServiceManager
    {
        event Action<User[]> OnUserListUpdated;
        event Action<bool> OnLoginStateChanged;
        event Action<OverlayStatusUpdate> OnOverlayUpdate;
        event Action<UserPreferences> OnUserPreferencesChanged;
        event Action<WidgetApp[]> OnWidgetAppsChanged;
        bool IsLoggedIn { get; }
        WidgetApp[] WidgetApps { get; set; }
        User[] UserAccountList { get; }
        User CurrentUser { get; }
        UserPreferences UserPreferences { get; }
        void SwitchToUser(User user);
        /// <summary>
        /// Returns a CancellationTokenSource the caller can use to cancel a pending login. The
        /// outcome arrives through the success callback, or through the failure callback with a
        /// string.
        /// </summary>
        CancellationTokenSource GoogleLogin(Action OnSuccess, Action<string> OnFailure);
        CancellationTokenSource ShortcodeLogin(Action<BELRORIAShortcodeResponse> OnShortcodeReceived, Action OnSuccess, Action<string> OnFailure);
        void EmailLogin(string email, string password, Action OnSuccess, Action<string> OnFailure);
        void Logout();
        void SetWorkoutMetadata(string metadata);
        Task EndCurrentWorkout();
        Task PreDispose(bool immediately = false);
        void RequestUserAuth();
        void RequestUserList();
        void ResumeSystemOverlay();
        void PauseSystemOverlay();
        void RequestUserPreferences();
        void RequestWidgetApps();
    }
}
