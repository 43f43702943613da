/*
 * Declares a cached data layer. It has cache load, save, clear, reset and delete calls, a cached
 * current workout, and async getters for levels, preferences, bio data, game documents and widget
 * data, several of which take forceRefresh. Workout start and update return their success as a
 * bool, and a separate call uploads offline workouts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IDataProvider
    {
        string LoggedInUserId { get; }
        bool IsLoggedIn { get; }
        Workout CachedCurrentWorkout { get; }
        void DeleteAllCache();
        void SaveCache();
        void ClearCache();
        void LoadCache();
        void ResetCache();
        void ClearCurrentWorkout();
        Task FinalizeWorkout(Workout workout);
        Task<Level[]> GetLevels(bool forceRefresh = false);
        Task<UserPreferences> GetUserPreferences(bool forceRefresh = false);
        Task<BioData> GetBioData(bool forceRefresh = false);
        Task<GameDocument> GetGameDocById(string gameId);
        Task<DayWorkoutStats> GetTodayWorkoutStats(Workout currentWorkoutToExclude);
        Task<bool> TryStartWorkout(Workout workout);
        Task<bool> TryUpdateWorkout(Workout workout, bool cacheOnly = false);
        Task TryUploadOfflineWorkouts(bool firstCall = true);
        Task<MLModel> GetMLModel(string gameID, string clientVersion, string platform);
        Task<List<string>> GetBlacklistedGameIDs();
        Task<CombinedWidgetAppData> GetWidgetAppData();
        Task<List<WidgetApp>> GetUserApps();
    }
}
