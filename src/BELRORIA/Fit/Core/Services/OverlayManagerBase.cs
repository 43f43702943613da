/*
 * Builds the status snapshot an overlay displays and holds the one notification it may show.
 * GetStats pulls day totals, the running workout, a heart-rate sample, leveling data and widget
 * data from the injected services and merges them into one OverlayStatusUpdate. Day totals are the
 * stored day figures plus the live workout's figures. ShowNotification and TryShowNotification set
 * CurrentNotification and an expiry time, and GetStats clears the notification once that time has
 * passed. Expiry therefore only takes effect when stats are next requested. Missing profile or
 * level data is fetched synchronously before rank values are worked out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Models.WebSocketMessages;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Interfaces;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BELRORIA.Fit.Core.Services
{
    public class OverlayManagerBase : ILocalNotifier
    {
        /// <summary>
        /// Heart-rate samples older than this many milliseconds are dropped in GetStats, so a
        /// stalled monitor shows no rate rather than a stale one; e.g. a sample taken 7.5 s ago
        /// yields a null HeartRate.
        /// </summary>
        private const int MAX_HRM_AGE_MS = 7000;

        private ILogger _logger;
        private IWorkoutService _workoutService;
        private IExternalDeviceProvider _hrm;
        /// <summary>
        /// Expiry time of CurrentNotification; it is set in ShowNotification and checked only in
        /// GetStats.
        /// </summary>
        private DateTime _showNotificationUntil;
        private Dictionary<string, Dictionary<string, dynamic>> _widgetAppData = new Dictionary<string, Dictionary<string, dynamic>>();
        /// <summary>
        /// The single notification in effect, or null when none is shown; a new ShowNotification
        /// replaces any earlier one rather than queueing it.
        /// </summary>
        protected OverlayNotification CurrentNotification;
        private string _lastUid;
        private IDataProvider _dataProvider;
        private IBelroriaApiService _api;
        private IConnectionChecker _conChecker;
        /// <summary>
        /// Built lazily on the first local rank calculation and then kept, so a level list loaded
        /// later does not replace it.
        /// </summary>
        private RankCalculator _rankCalc;

        public OverlayManagerBase(ILogger logger, IWorkoutService workoutService, IExternalDeviceProvider hrm, IDataProvider dataProvider, 
            
            IConnectionChecker conChecker)
        {
            _logger = logger;
            _workoutService = workoutService;
            _hrm = hrm;
            _dataProvider = dataProvider;
            _conChecker = conChecker;
        }

        /// <summary>
        /// Assembles the status snapshot and, as a side effect, clears an expired notification, so
        /// it must be called regularly for notifications to disappear on time.
        /// </summary>
        protected async Task<OverlayStatusUpdate> GetStats()
        {
            if (CurrentNotification != null && DateTime.Now > _showNotificationUntil)
            {
                CurrentNotification = null;
            }
            DayWorkoutStats dayStats;
            if (_workoutService.IsLoggedIn)
            {
                // Blocks on the task's Result, so this method waits for the day stats before going
                // on.
                dayStats = _workoutService.GetTodayWorkoutStats().Result;
            }
            else
            {
                dayStats = new DayWorkoutStats();
            }

            // The game document's name is preferred; below it is replaced by the workout's
            // application name when it is blank or equals the workout's game ID.
            string gameDocName = _workoutService.CurrentGameDocument?.GameName;
            Workout workout = null;

            if (_workoutService.IsWorkoutInProgress)
            {
                // Only called while a workout runs; otherwise workout stays null and every workout
                // figure below becomes 0.
                workout = _workoutService.UpdateAndGetCurrentWorkout();
            }
            
            // get current game name
            if (string.IsNullOrWhiteSpace(gameDocName) || gameDocName == workout?.AppInfo?.GameID)
            {
                // if we can't get it from the game document, try the game object
                gameDocName = workout?.AppInfo?.ApplicationName;
            }

            float? heartRate = null;

            HrmResult hrmLast = _hrm.LastHeartRateSample;
            if (hrmLast!= null)
            {                
                // Timestamp is compared with DateTime.Now, so both must be in the same clock for
                // the age check to hold.
                TimeSpan age = DateTime.Now - hrmLast.Timestamp;
                if (age.TotalMilliseconds < MAX_HRM_AGE_MS) // ignore readings that are too old
                {
                    heartRate = hrmLast.HeartRate;
                }
            }

            // Profile and levels are loaded synchronously here only when missing, so a call made
            // while they are absent waits for those requests.
            if (_workoutService.CurrentBioData == null)
            {
                _workoutService.RefreshBelroriaProfile().Wait();
            }

            if (_workoutService.CurrentLevels == null)
            {
                _workoutService.UpdateLevels().Wait();
            }

            string rankColor;
            int rankThreshold;
            int nextRankThreshold;
            int level;
            int totalXp;

            // Server-supplied leveling progress takes priority; the else branch works the rank out
            // locally from the XP total.
            if (_workoutService.CurrentBioData?.LevelingProgress != null)
            {
                rankColor = _workoutService.CurrentBioData.LevelingProgress.CurrentLevelColor;
                rankThreshold = _workoutService.CurrentBioData.LevelingProgress.CurrentLevelRequiredXP;
                nextRankThreshold = _workoutService.CurrentBioData.LevelingProgress.NextLevelRequiredXP;
                level = _workoutService.CurrentBioData.LevelingProgress.CurrentLevel;
                totalXp = _workoutService.CurrentBioData.LevelingProgress.CurrentXP;
            }
            else
            {
                // Inside this branch LevelingProgress is null, so xp comes from TotalXP, or 0 when
                // there is no bio data.
                int xp = _workoutService?.CurrentBioData?.LevelingProgress?.CurrentXP ?? _workoutService.CurrentBioData?.TotalXP ?? 0;
                totalXp = xp;

                if (_rankCalc == null)
                {
                    if (_workoutService.CurrentLevels != null)
                    {
                        _rankCalc = new RankCalculator(_workoutService.CurrentLevels.ToList());
                    }
                    else
                    {
                        // Level.Stub supplies the levels when none have been loaded.
                        _rankCalc = new RankCalculator(Level.Stub.ToList());
                    }
                }

                // The rank supplies the current level, its starting XP and the next level's XP for
                // the given total.
                Rank rank = _rankCalc.CalcRank(xp);
                rankColor = rank.CurrentLevel.colorHex;
                rankThreshold = rank.LevelStartXP;
                nextRankThreshold = rank.NextLevelXP;
                level = rank.CurrentLevel.level;
            }

            // these are updated live in the game quest
            int workoutSeconds = 0;
            float workoutCalories = 0;
            float workoutSquats = 0;

            // Negative calories, elapsed seconds and squats from the workout are clamped to 0
            // before being added to the day totals.
            if (workout != null)
            {
                workoutCalories = workout.Calories < 0 ? 0 : workout.Calories;
                workoutSeconds = (int)(workout.TimeSinceStart.TotalSeconds < 0 ? 0 : workout.TimeSinceStart.TotalSeconds);
                workoutSquats = workout.Squats < 0 ? 0 : workout.Squats;
            }

            // CurrentCalories takes the raw workout calories, while the today totals use the
            // clamped values; e.g. DayCalories 300 with a workout at -5 gives TodayCalories 300
            // but CurrentCalories -5. Tags are ordered newest first, so the newest becomes
            // CurrentMetadataDetails and the second newest PreviousMetadataDetails, which is null
            // with fewer than two tags.
            OverlayStatusUpdate status = new OverlayStatusUpdate
            {
                CurrentCalories = workout?.Calories ?? 0,
                GameName = gameDocName ?? "Nothing",
                IsBioValid = _workoutService.CurrentBioData?.IsValid ?? false,
                IsLoggedIn = _workoutService.IsLoggedIn,
                IsOnline = _conChecker.LastInternetCheck,
                SecondsInWorkout = workoutSeconds,
                SecondsToday = dayStats.DaySeconds + workoutSeconds,
                TodayCalories = dayStats.DayCalories + workoutCalories,
                TodaySquatCount = dayStats.DaySquats + workoutSquats,
                IsWorkoutInProgress = _workoutService.IsWorkoutInProgress,
                CalculationMetrics = _workoutService.CalculationMetrics,
                HeartRate = heartRate,
                SquatCount = workoutSquats,
                DaySquats = dayStats.DaySquats + workoutSquats,
                CurrentWorkoutMetadata = _workoutService.CurrentWorkoutMetadata,
                RankCurrentColor = rankColor,
                RankCurrentRequiredXP = rankThreshold,
                RankNextRequiredXP = nextRankThreshold,
                Rank = level,
                TotalXP = totalXp,
                CurrentNotification = CurrentNotification,
                PreviousMetadataDetails = workout?.Tags?.OrderByDescending(x => x.Timestamp).ElementAtOrDefault(1),
                CurrentMetadataDetails = workout?.Tags?.OrderByDescending(x => x.Timestamp).FirstOrDefault()
            };

            // Widget data is the only awaited call; the other service calls above block instead.
            status.WidgetAppData = await _dataProvider.GetWidgetAppData();
            status.DailyGoal = _workoutService?.CurrentBioData?.DailyGoal;

            return status;
        }

        // called when a local notification should be displayed in the overlay
        public void ShowNotification(OverlayNotification notification)
        {
            // Duration is counted from this call; a zero or negative Duration makes the
            // notification expire on the next GetStats.
            _showNotificationUntil = DateTime.Now + notification.Duration;
            CurrentNotification = notification;
        }

        // called when a local notification should be hidden immediately
        public void HideNotification()
        {
            // _showNotificationUntil is left unchanged; it only matters once a new notification is
            // shown.
            CurrentNotification = null;
        }
    
        // called when a remote notification should be displayed in the overlay
        public bool TryShowNotification(EventNotificationData notification)
        {
            // Converts a remote event into the local notification form, then shows it through
            // ShowNotification, replacing any current one.
            OverlayNotification internalNotification = new OverlayNotification();
            // The remote Duration is read as a number of seconds.
            internalNotification.Duration = TimeSpan.FromSeconds(notification.Duration);

            internalNotification.Type = NotificationType.MessageWithHeader;
            if (!string.IsNullOrWhiteSpace(notification.Body))
            {
                // SimpleMessage is OR-ed onto the header type when a body is present, so the
                // result combines both flags.
                internalNotification.Type |= NotificationType.SimpleMessage;
            }

            internalNotification.Body = notification.Body;
            internalNotification.BodyType = NotificationBodyType.Text;
            internalNotification.HeaderText = notification.Title;
            internalNotification.HeaderColor = notification.Color;

            // Icon values outside these four cases leave IconType at its default value.
            switch (notification.IconType)
            {
                case EventNotificationIconType.None:               
                    internalNotification.IconType = NotificationIconType.None;
                    break;
                case EventNotificationIconType.Info:
                    internalNotification.IconType = NotificationIconType.Info;
                    break;
                case EventNotificationIconType.Warn:
                    internalNotification.IconType = NotificationIconType.Warning;
                    break;
                case EventNotificationIconType.Critical:
                    internalNotification.IconType = NotificationIconType.Critical;
                    break;
            }
            ShowNotification(internalNotification);
            // Always returns true; nothing in this method rejects a notification.
            return true;
        }        
    }
}
