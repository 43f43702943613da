/*
 * Tracks a user's calorie and play-time counters for JSON serialization: Newtonsoft.Json reads and
 * writes the private fields, and the serializer ignores the public properties. Each property
 * setter stores a value that differs from the current one, then reports the change to
 * Plugin.userData under the single name "UserCalories". SignOut writes the fields directly
 * instead, so it sends no change notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace CalviDor.Firebase
{
    public class UserCalories
    {
        /// <summary>
        /// The field names are the JSON keys, so renaming any of them changes the serialized
        /// format.
        /// </summary>
        [JsonProperty] private int all_calories;
        [JsonProperty] private string last_game;
        [JsonProperty] private long last_modified;
        [JsonProperty] private long last_played;
        [JsonProperty] private long last_resetDay;
        [JsonProperty] private long last_resetWeek;
        [JsonProperty] private long time_played;
        [JsonProperty] private int todays_calories;
        [JsonProperty] private long weekly_calories;
        /// <summary>
        /// The field is already assigned before this runs, so a listener exception, including one
        /// from a null Plugin.userData, is printed to the console and swallowed rather than
        /// aborting the setter.
        /// </summary>
        private void NotifyPropertyChanged(string propertyname = "UserCalories")
        {
            try
            {
                Plugin.userData.PropertyChangedInMyClass(this, new PropertyChangedEventArgs(propertyname));
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception within UserCalories Property Change: ");
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Resets the backing fields directly and bypasses the setters, so listeners are not told;
        /// last_game goes back to "beatsaber" rather than null.
        /// </summary>
        public void SignOut()
        {
            all_calories = 0 ;
            last_game = "beatsaber";
            last_modified = 0;
            last_played = 0;
            last_resetDay = 0;
            last_resetWeek = 0;
            time_played = 0;
            todays_calories = 0;
            weekly_calories = 0;
        }
        
        [JsonIgnore]
        public int All_calories
        {
            get => all_calories;
            set
            {
                // Only a differing value triggers a notification; setting 500 when the field
                // already holds 500 does nothing.
                if (value != all_calories)
                {
                    all_calories = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore]
        public string Last_game {
            get => last_game;
            set {
                // String != compares contents, so assigning an equal string from another source is
                // not reported, and neither is null replacing null.
                if (value != last_game)
                {
                    last_game = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Nothing here updates Last_modified when the other counters change; it only changes
        /// through its own setter or SignOut.
        /// </summary>
        [JsonIgnore]
        public long Last_modified { get => last_modified;
            set
            {
                if (value != last_modified)
                {
                    last_modified = value;
                    NotifyPropertyChanged();
                }
            }
        }


        [JsonIgnore] public long Last_played { get => last_played;
            set
            {
                if (value != last_played)
                {
                    last_played = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore] public long Last_resetDay { get => last_resetDay;
            set {
                if (value != last_resetDay)
                {
                    last_resetDay = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore] public long Last_resetWeek { get => last_resetWeek;
            set {
                if (value != last_resetWeek)
                {
                    last_resetWeek = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore] public long Time_played { get => time_played;
            set {
                if (value != time_played)
                {
                    time_played = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore]
        public int Todays_calories { get => todays_calories;
            set
            {
                if (value != todays_calories)
                {
                    todays_calories = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore]
        public long Weekly_Calories { get => weekly_calories;
            set
            {
                if (value != weekly_calories)
                {
                    weekly_calories = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
