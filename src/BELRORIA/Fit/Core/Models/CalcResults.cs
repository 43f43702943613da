
/*
 * Holds float results for calories, squats and distance travelled by the headset and each hand,
 * each property backed by its own private field.
 */
namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// As a struct it is copied on assignment, so setting a property on a copy leaves the original
    /// unchanged.
    /// </summary>
    public struct CalcResults
    {
        public float Calories { get => _Calories; set => _Calories = value; }
        public float Squats { get => _Squats; set => _Squats = value; }
        public float HmdDistanceTravelled { get => _HmdDistanceTravelled; set => _HmdDistanceTravelled = value; }
        public float RightDistanceTravelled { get => _RightDistanceTravelled; set => _RightDistanceTravelled = value; }
        public float LeftDistanceTravelled { get => _LeftDistanceTravelled; set => _LeftDistanceTravelled = value; }

        private float _Calories;
        private float _Squats;
        private float _HmdDistanceTravelled;
        private float _RightDistanceTravelled;
        private float _LeftDistanceTravelled;
    }
}
