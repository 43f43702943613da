using System;
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// The overlay status is a realtime event emitted by the client with information about calories, squats, distance travelled, etc.
    /// It's also the mechanism the SDK is tasked with preparing to notify the client all of those things.
    /// Lastly, notifications are piped via this vehicle.
    /// </summary>
    public class OverlayStatusUpdate
    {
        public bool IsLoggedIn { get; set; }
        public bool IsBioValid { get; set; }

        public float CurrentCalories { get; set; }

        public float TodayCalories { get; set; }

        public float TodaySquatCount { get; set; }

        public int SecondsInWorkout { get; set; }

        public string GameName { get; set; }

        public int SecondsToday { get; set; }

        public bool IsOnline { get; set; }

        /// <summary>
        /// If a workout is in progress, for game notification reasons.
        /// </summary>
        public bool IsWorkoutInProgress { get; set; }

        /// <summary>
        /// In some cases you might not want this to be viewable in the overlay.
        /// Your app presumably has access to an HR monitor if it's setting this.
        /// </summary>
        public float? HeartRate { get; set; }

        /// <summary>
        /// The amount of squats you've done between the current session start (acceptted as session end)
        /// and now.
        /// </summary>
        public float SquatCount { get; set; }

        /// <summary>
        /// The amount of squats you've done in the current day.
        /// </summary>
        public float DaySquats { get; set; }

        /// <summary>
        /// The total amount of lifetime XP.
        /// </summary>
        public float TotalXP { get; set; }

        /// <summary>
        /// Your rank as an index in an array of mapped integers to text values.
        /// </summary>
        public float Rank { get; set; }

        /// <summary>
        /// Rank's color as a hex code representation.
        /// </summary>
        public string RankCurrentColor { get; set; }

        /// <summary>
        /// The amount of xp needed for this rank.
        /// </summary>
        public float RankCurrentRequiredXP { get; set; }

        /// <summary>
        /// The amount of xp needed for the next rank.
        /// </summary>
        public float RankNextRequiredXP { get; set; }

        public string CurrentWorkoutMetadata { get; set; }

        public CalcMetrics CalculationMetrics { get; set; }

        public OverlayNotification CurrentNotification { get; set; }

        public bool OverlayVisible { get; set; }

        public OverlaySettings Settings { get; set; }
        
        public WorkoutTag CurrentMetadataDetails { get; set; }
        public WorkoutTag PreviousMetadataDetails { get; set; }

        /// <summary>
        /// Daily Wheel Goals.
        /// </summary>
        public List<DailyWheelGoal> DailyGoal { get; set; }

        /// <summary>
        /// JSON organized as Dictionary(Key,Dictionary(Key, Value))
        /// JSON is a key-value serialization format of C# structures defined like this.
        /// </summary>
        public CombinedWidgetAppData WidgetAppData { get; set; } = new CombinedWidgetAppData();
    }

    /// <summary>
    /// Adds the parsed out fields from the first received notification for it to be parsed, and other generated
    /// fields from a prepared QOSU.
    /// </summary>
    public class OverlayStatusUpdateFormatted : OverlayStatusUpdate
    {
        /// <summary>
        /// Copies every public property declared on OverlayStatusUpdate by reflection, so new base
        /// properties are picked up automatically but must have a public setter. osu must not be
        /// null. Reference values such as WidgetAppData and Settings are shared, not cloned.
        /// </summary>
        public OverlayStatusUpdateFormatted(OverlayStatusUpdate osu)
        {
            foreach (var property in typeof(OverlayStatusUpdate).GetProperties())
            {
                property.SetValue(this, property.GetValue(osu));
            }

            // Computed from osu's own goal list and calories, after the copy.
            WheelStatus = DailyWheelHelperExtensions.GetWheelStatusForCals(osu.DailyGoal, osu.TodayCalories);

            if (osu.CurrentNotification != null)
            {
                var notification = osu.CurrentNotification;
                // Type is tested as a bit flag, so other flags may be set alongside Body. Body
                // must not be null when this flag is set, since a null body yields a null sequence
                // and the loop would throw.
                if ((notification.Type & NotificationType.Body) != 0)
                {
                    // Lines wrap at about 45 characters. Only the first three are kept, so
                    // NotificationBodyLineCount ends at 3 or less.
                    var linesOfText = notification.GetWrappedBodyText(45);
                    foreach (var line in linesOfText)
                    {
                        if (this.NotificationBodyLineCount == 0)
                        {
                            this.NotificationBodyLine1 = line;
                        }
                        else if (this.NotificationBodyLineCount == 1)
                        {
                            this.NotificationBodyLine2 = line;
                        }
                        else if (this.NotificationBodyLineCount == 2)
                        {
                            this.NotificationBodyLine3 = line;
                        }
                        else
                        {
                            break;
                        }
                        this.NotificationBodyLineCount++;
                    }
                }
                // A blank or missing header color keeps the default below.
                if (!string.IsNullOrWhiteSpace(notification.HeaderColor))
                {
                    this.NotificationColor = notification.HeaderColor;
                }
            }
        }
        
        /// <summary>
        /// Used when the notification has no header color, or when there is no notification.
        /// </summary>
        public string NotificationColor { get; private set; } = "FF444444";

        public string NotificationBodyLine1 { get; private set; }

        public string NotificationBodyLine2 { get; private set; }

        public string NotificationBodyLine3 { get; private set; }

        public int NotificationBodyLineCount { get; private set; }

        public DailyWheelHelperExtensions.DailyWheelStatus WheelStatus { get; private set; }
    }
}
