using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Information about a tracked app.
    /// </summary>
    public class TrackedAppInfo
    {
        public string GameID { get; set; }
        public string ProcessName { get; set; }
        public string ApplicationName { get; set; }

        /// <summary>
        /// Placeholder for no game, used as a comparison. (i.e. ReferenceEqual)
        /// </summary>
        public static TrackedAppInfo None
        {
            get
            {
                return _none;
            }
        }
        /// <summary>
        /// One shared instance, so compare by reference; a new object with the same fields is not
        /// None. Changing its fields affects every caller.
        /// </summary>
        private static TrackedAppInfo _none = new TrackedAppInfo() { GameID = "unknown", ApplicationName = "Nothing", ProcessName = "unknown" };
    }
}
