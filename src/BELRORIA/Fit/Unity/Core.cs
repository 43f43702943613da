/*
 * Static state behind the in-game workout display. Four figure groups (session, daily, last, song)
 * read calories and squats live from the workout service that CoreServiceManager provides. The
 * nested Auth class checks login input before handing it to CoreServiceManager. StartNewWorkout
 * moves the current song's figures into the session and last groups, ends the running workout,
 * reloads today's stats and starts a new workout tagged with the new status. Song and Daily values
 * are computed on each read, not stored, and are 0 while no user is logged in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using BELRORIA.Fit;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;
using BELRORIA.UI;
using static BELRORIA.UI.DisplayItem;

namespace BELRORIA.Fit.Unity
{
    public class Core
    {
        
        /// <summary>
        /// These three pass through to CoreServiceManager's tracked app info on every read.
        /// </summary>
        public static string GameID => CoreServiceManager.TrackedAppInfo.GameID;
        public static string ProcessName => CoreServiceManager.TrackedAppInfo.ProcessName;
        public static string ApplicationName => CoreServiceManager.TrackedAppInfo.ApplicationName;
        
        public static async Task StartNewWorkout(string newStatus)
        {
            // Does nothing until UnityCore has been constructed and has set isSetup.
            if(!Services.UnityCoreService.isSetup) return;
            // A call that arrives while another is still running is dropped, not queued.
            if (_startingWorkout)
            {
                return;
            }
            _startingWorkout = true;
            try
            {
                // Song figures are read here, before the workout is ended and replaced, because
                // Song reads the current workout live. Calories below 1 are not added; otherwise
                // they are rounded first, so 12.6 song calories add 13 to session.calories.
                if (Core.song.Calories >= 1 )
                {
                    Core.session.calories += (float)Math.Round(Core.song.Calories);
                    Core.session.Squats += Core.song.Squats;
                }

                // Status lines pile up in the session, one per finished song, each followed by a
                // newline.
                session.Status += song.Status + "\n";
                // Last keeps stored copies, since Song's figures switch to the new workout once it
                // starts.
                last.Calories = song.Calories;
                last.Squats = song.Squats;
                last.Status = song.Status;
                
                await WorkoutService.EndWorkout();

                // Refetched between ending and starting; Daily adds this day total to the current
                // workout's calories.
                _dailyStats = await WorkoutService.GetTodayWorkoutStats();
                song.Status = newStatus;
                // The new workout is tagged with the status set just above, through
                // CurrentTrackedAppInfo.
                await WorkoutService.StartWorkout(Core.CurrentTrackedAppInfo);
            }
            catch (Exception ex)
            {                
                Plugin.Log("An exception occurred while trying to start workout! " + ex.ToString());
            }
            // Reached after success and after a caught exception alike, so a failed attempt does
            // not block later ones.
            _startingWorkout = false;
        }

        /// <summary>
        /// Built anew on each read; a null song status becomes an empty application name.
        /// </summary>
        public static TrackedAppInfo CurrentTrackedAppInfo => new TrackedAppInfo
        {
            ApplicationName = song.Status ?? "",
            GameID = Core.GameID,
            ProcessName = Core.ProcessName
        };

        public static TrackedAppInfo LastTrackedAppInfo => new TrackedAppInfo
        {
            ApplicationName = last.Status ?? "",
            GameID = Core.GameID,
            ProcessName = Core.ProcessName
        };

        /// <summary>
        /// Captured once, when Core's static fields are initialized.
        /// </summary>
        public static int ProcessID = Process.GetCurrentProcess().Id;
        private static bool _startingWorkout = false;
        public static Session session = new Session();
        public static Daily daily = new Daily();
        public static Last last = new Last();
        public static Song song = new Song();
        /// <summary>
        /// Holds the same four instances as the fields above, so a change made through either one
        /// is seen by both.
        /// </summary>
        public static List<IDisplayInfo> displayInfos = new List<IDisplayInfo>
        {
            session,
            daily,
            last,
            song,
        };

        /// <summary>
        /// Null until the first StartNewWorkout fetch; Daily counts null as 0 day calories.
        /// </summary>
        private static DayWorkoutStats _dailyStats = null;

        // The workout service CoreServiceManager runs, and its current workout's tracked totals.
        private static IWorkoutService WorkoutService => (IWorkoutService)CoreServiceManager.Provider?.GetService(typeof(IWorkoutService));
        // Read once per figure and never below 0.
        private static float CurrentCalories => AtLeastZero(WorkoutService?.UpdateAndGetCurrentWorkout()?.Calories ?? 0);
        private static float CurrentSquats => AtLeastZero(WorkoutService?.UpdateAndGetCurrentWorkout()?.Squats ?? 0);
        /// <summary>
        /// Negative values and NaN both map to 0, since NaN &gt; 0 is false.
        /// </summary>
        private static float AtLeastZero(float value) => value > 0 ? value : 0;

        public class Session : IDisplayInfo
        {
            public const DisplayItem.DisplayGroups DisplayGroup = DisplayItem.DisplayGroups.Session;
            public string Status { get; set; } = "";
            /// <summary>
            /// Holds only finished songs' calories; the property below adds the live song on top.
            /// </summary>
            public float calories;
            /// <summary>
            /// The getter adds the live song figure, so a value read back differs from the one set:
            /// setting 5 while the song shows 2 reads back 7.
            /// </summary>
            public float Calories { get => calories+Core.song.Calories;
                set { calories = value; }
            }
            public float Squats { get; set; }
            public string GetCalories() => Calories.ToString("0.00");
            public DisplayGroups GetDisplayGroup() => DisplayGroups.Session;
        }
        public class Daily : IDisplayInfo
        {
            
            public const DisplayItem.DisplayGroups DisplayGroup = DisplayItem.DisplayGroups.Daily;
            private string _status;
            public string Status { get => _status; 
                set { _status = value; } }
            /// <summary>
            /// 0 when logged out; otherwise the fetched day total plus the current workout.
            /// Example: day 150 plus current 20.3 gives 170.3, which GetCalories rounds to a whole
            /// number.
            /// </summary>
            public float Calories => !CoreServiceManager.IsLoggedIn ? 0 : (Core._dailyStats==null ? 0 : Core._dailyStats.DayCalories) + CurrentCalories;
            /// <summary>
            /// Daily squats are only the current workout's; no day total is added to them.
            /// </summary>
            public float Squats => !CoreServiceManager.IsLoggedIn ? 0 : CurrentSquats;
            public string GetCalories() => Calories.ToString("0.");
            public DisplayGroups GetDisplayGroup() => DisplayGroups.Daily;
        }
        public class Last : IDisplayInfo
        {
            
            public const DisplayItem.DisplayGroups DisplayGroup = DisplayItem.DisplayGroups.Last;
            public float Calories { get; set; }
            public float Squats { get; set; }
            public string GetCalories() => Calories.ToString("0.00");
            public DisplayGroups GetDisplayGroup() => DisplayGroups.Last;
            public string Status { get; set; } = "";
        }
        public class Song : IDisplayInfo
        {
            
            public const DisplayItem.DisplayGroups DisplayGroup = DisplayItem.DisplayGroups.Song;
            private string _status;
            public string Status
            {
                get => _status; 
                set { _status = value; }
            }
            /// <summary>
            /// Read live from the current workout, so these grow as it advances and switch to the
            /// new workout after StartNewWorkout.
            /// </summary>
            public float Calories => !CoreServiceManager.IsLoggedIn ? 0 : CurrentCalories;
            public float Squats=> !CoreServiceManager.IsLoggedIn ? 0 : CurrentSquats;
            public string GetCalories() => Calories.ToString("0.00");
            public DisplayGroups GetDisplayGroup() => DisplayGroups.Song;
        }

        public class Auth
        {
            /// <summary>
            /// Callback when a login is performed successfully
            /// </summary>
            public static System.Action LoginSuccess;
            /// <summary>
            /// Callback if the Login attempt failed
            /// </summary>
            public static System.Action<LoginEvent<string>> LoginFailure;

            /// <summary>
            /// Begins the process of making an APU login request, returning bool result if those credentials are even valid if we should submit 
            /// </summary>
            public static bool InitiateLogin(string Email, string Password, System.Action<LoginEvent<string>> LoginFailEvent, System.Action LoginSuccessEvent)
            {
                // The callbacks go into static fields and replace those from any earlier call;
                // UnityCore.MakeLoginRequest invokes the same fields.
                LoginSuccess = LoginSuccessEvent;
                LoginFailure = LoginFailEvent;
                bool goodToGo = true;
                // Both checks run even when the first one fails, so a bad email and a short
                // password raise two failure callbacks.
                if (!Core.Auth.IsValidEmail(Email))
                {
                    goodToGo = false;
                    LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.Email, "Email does not appear to be valid.\nIf this is a mistake, contact us in our discord at https://community.example"));
                }
                // Passwords of 6 characters or more pass; a null password throws here.
                if (Password.Length < 6)
                {
                    goodToGo = false;
                    LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.Password, "Password is not valid. Password must be greater than 6 characters"));
                }

                if (!goodToGo)
                {
                    return goodToGo; // in this case we don't want to bother making the action and expecting a response
                }

                // The lambdas read the static fields when they run, not now, so a later
                // InitiateLogin redirects this request's result. True means the request was passed
                // on, not that login succeeded.
                CoreServiceManager.EmailLogin(Email, Password, () => LoginSuccess?.Invoke(), reason => LoginFailure?.Invoke(new LoginEvent<string>(LoginEvent<string>.Sources.BadRequest, reason)));
                return goodToGo;
            }
            
            public static bool IsValidEmail(string email)
            {
                try
                {
                    var addr = new System.Net.Mail.MailAddress(email);
                    return addr.Address == email;
                }
                catch
                {
                    return false;
                }
            }
            
            /// <summary>
            /// Generic event args for return values from TrySignup and TryLogin callbacks deal with clients getting notices of success or failure
            /// </summary>
            /// <typeparam name="T"></typeparam>
            public class LoginEvent<T>
            {
                public Sources Source { get; private set; }
                /// <summary>
                /// The event result
                /// </summary>
                public string Result { get; private set; }

                /// <summary>
                /// Simple constructor for an AuthEvent
                /// </summary>
                /// <param name="Result">The success/failure result for results where that matters (such as bool transaction status) (optional)</param>
                public LoginEvent(Sources source, string result)
                {
                    Source = source;
                    Result = result;
                }

                /// <summary>
                /// List of potential types of error
                /// </summary>
                public enum Sources
                {
                    Email,
                    Password,
                    Unauthorized,
                    Connection,
                    BadRequest,
                    Non200,
                    Unknown,
                }
            }
            /// <summary>
            /// Represents the user login credentials for Auth calls
            /// </summary>
            public class Credentials
            {
                /// <summary>
                /// JsonConvert writes these lower-case property names as the JSON keys in
                /// MakeLoginRequest; both constructors set returnSecureToken to true.
                /// </summary>
                public Credentials(string Email, string Password)
                {
                    this.email = Email;
                    password = Password;
                    returnSecureToken = true;
                }

                public Credentials()
                {
                    this.email = "";
                    password = "";
                    returnSecureToken = true;
                }
                public string email { get; set; }
                public string password { get; set; }
                public bool returnSecureToken { get; set; }
            }

            public class NewAccount
            {
                public string email { get; set; }
                public string password { get; set; }
                public string displayName { get; set; }
            }
        }
    }

    /// <summary>One group's figures for the older overlay; "Get" + DisplayTypes name is called by name.</summary>
    public interface IDisplayInfo
    {
        DisplayGroups GetDisplayGroup();
        string GetCalories();
    }
}
