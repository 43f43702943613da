/*
 * Declares the authenticated client for the remote API. It exposes the current user and the
 * account list with change events, login by refresh token, stored user auth or custom token, and
 * logout. Generic JSON and binary GET and POST helpers sit alongside typed calls for workouts,
 * levels, bio data, game documents, ML models, preferences, blacklisted game IDs and widget data.
 * Upgrade manifests and a version provider are also available from here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IBelroriaApiService
    {
        event EventHandler<UserAuth> UserChanged;
        event EventHandler ApiCredentialsInvalid;
        event EventHandler SyncUserList;
        UserAuth UserAuth { get; }
        bool IsLoggedIn { get; }
        UserAuth[] UserAccountList { get; }
        Task<PlatformClientManifest> GetUpgradeManifest(string platform, string currentVersion, string osVersion, string deviceId);
        /// <summary>
        /// T is the response type and T2 is the type of the request body.
        /// </summary>
        Task<T> JsonPostWithAuth<T, T2>(string uri, T2 input, bool preferDirectStream);
        Task<T> JsonGetWithAuth<T>(string uri, bool preferDirectStream);
        Task<Stream> BinaryGetWithAuth(string uri, bool preferDirectStream);
        Task<Stream> BinaryPostWithAuth<T2>(string uri, T2 input, bool preferDirectStream);
        IPlatformVersionProvider GetVersionProvider();
        Task BeginWorkout(Workout workout);
        Task<FinalizeWorkout> FinalizeWorkout(Workout workout);
        Task<string> GetActiveIdToken();
        Task<Level[]> GetLevels();
        Task<BioData> GetBioData();
        Task<GameDocument> GetGameDocumentByID(string gameID);
        Task<List<Workout>> GetWorkouts(long startDate, long endDate, long? modified_since);
        Task LoginWithRefreshToken(UserAuth userAuth);
        Task LoginWithUserAuth(UserAuth userAuth, bool allowOffline);
        Task<UserPreferences> GetUserPreferences();
        Task LoginWithCustomToken(string customToken);
        void LogOut();
        Task UpdateWorkout(Workout workout);
        Task<MLModel> GetMLModel(string gameID, string clientVersion, string platform);
        Task<List<string>> GetBlacklistedGameIDs();
        Task<List<WidgetApp>> GetUserWidgetApps();
        Task<CombinedWidgetAppData> GetWidgetAppData();
    }
}
