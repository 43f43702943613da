/*
 * Message payload classes built on two bases: UserMessageBase adds a user Uid and Timestamp, while
 * WidgetAppMessageBase adds only a Timestamp. User messages carry a new profile, new settings, a
 * changed workout with its change type, or a notification. Widget-app messages carry new
 * CombinedWidgetAppData, either globally or for one Uid, or they signal an app list change.
 */
using System;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Models.WebSocketMessages
{
    public class AppListChange : WidgetAppMessageBase
    {
        /// <summary>
        /// Defines if App is a global change or just a change to the user
        /// </summary>
        public bool IsGlobal { get; set; }
    }

    public class NotificationUserMessage : UserMessageBase
    {
        public EventNotificationData NotificationData { get; set; }
    }


    public class EventNotificationData
    {
        public EventNotificationIconType IconType { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public int Duration { get; set; }
        public string Color  { get; set; }
        public string NotificationId  { get; set; }
        /// <summary>
        /// Starts null; it is set only when the notification carries an action.
        /// </summary>
        public NotificationAction Action { get; set; } = null;
    }

    public class NotificationAction
    {
        public string Href { get; set; }
        public string Route { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }

    public class GlobalWidgetAppDataChangeMessage : WidgetAppMessageBase
    {
        public string WidgetAppId { get; set; }
        public CombinedWidgetAppData NewWidgetAppData { get; set; }
    }

    public class UserMessageBase
    {
        public string Uid { get; set; }
        public long Timestamp { get; set; }
    }

    public class UserProfileChanged: UserMessageBase
    {
		public BioData NewProfile { get; set; }
    }

    public class UserSettingsChanged: UserMessageBase
    {
        public UserPreferences NewSettings { get; set; }
    }

    /// <summary>
    /// Declares its own Uid because its base, WidgetAppMessageBase, has none.
    /// </summary>
    public class UserWidgetAppDataChangeMessage: WidgetAppMessageBase
    {
        public string Uid { get; set; }
        public string WidgetAppId { get; set; }
        public CombinedWidgetAppData NewWidgetAppData { get; set; }
    }

    public class UserWorkoutChanged: UserMessageBase
    {
        public Workout ChangedWorkout { get; set; }
        public WorkoutChangeType ChangeType { get; set; }
    }

    public class WidgetAppMessageBase
    {
        public long Timestamp { get; set; }
    }
}
