/*
 * Holds a user's height and weight so that Newtonsoft.Json serializes the private fields and
 * ignores the public properties; a setter reports a change to Plugin.userData only when the new
 * value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace CalviDor.Firebase
{
    public class Unit
    {
        [JsonProperty] private float height;
        [JsonProperty] private int weight;

        /// <summary>
        /// Both properties report under the fixed name "UserBiometrics", and no exception from the
        /// listener is caught here, so it reaches the setter's caller.
        /// </summary>
        private void NotifyPropertyChanged(string propertyname = "UserBiometrics")
        {
            Plugin.userData.PropertyChangedInMyClass(this, new PropertyChangedEventArgs(propertyname));
        }

        [JsonIgnore] public float Height { get => height;
            set {
                if (value != height)
                {
                    height = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [JsonIgnore] public int Weight { get => weight;
            set {
                if (value != weight)
                {
                    weight = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
