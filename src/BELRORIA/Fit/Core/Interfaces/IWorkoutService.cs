/*
 * Covers the workout lifecycle: start for a tracked app with an optional identifier override,
 * update, end, resume or restart, and reload from cache. It also exposes the current bio data,
 * game document, levels, metrics and login state. Profile and levels can be refreshed, optionally
 * forced.
 */
using System.Threading.Tasks;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface IWorkoutService
    {
        string LoggedInUserId { get; }
        string CurrentWorkoutMetadata { get; }
        void SetWorkoutMetadata(string metadata);
        bool IsRunning { get; }
        CalcMetrics CalculationMetrics { get; }
        bool IsLoggedIn { get; }
        bool IsWorkoutInProgress { get; }
        Workout UpdateAndGetCurrentWorkout();
        BioData CurrentBioData { get; }
        GameDocument CurrentGameDocument { get; }
        Level[] CurrentLevels { get; }
        Task ResumeOrRestartCurrentWorkout();
        Task EndWorkout();
        Task UpdateLevels(bool forceRefresh = false);
        Task<DayWorkoutStats> GetTodayWorkoutStats();
        Task RefreshBelroriaProfile(bool forceRefresh = false);
        Task StartWorkout(TrackedAppInfo appInfo, string overrideIdentifier = null);
        Task<bool> ReloadCachedWorkout();
        void Start();
        void Stop();
        Task UpdateWorkout(bool cacheOnly = false);
    }
}
