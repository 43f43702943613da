using BELRORIA.Fit.Core.Models;
using BELRORIA.Interfaces;
using BELRORIA.ViewControllers;

namespace BELRORIA.Configuration
{
    /// <summary>
    /// Daily-activity overlay settings. By default it sits 1.5 to the right in the menu and 3 to
    /// the right in-game. ResetCacheForDefaultValues matches on X = 3, so keep the two in step.
    /// </summary>
    public class DailyActivityOverlayConfig : IActivityOverlay
    {
        public BELRORIASettingsViewController.OverlayVisibilityStates Visibility { get; set; }
		public bool AllowMovement { get; set; }

        /// <summary>
        /// Position of the overlay while inside the mods menu, near the mods panels
        /// </summary>
        public Vector3 MenuPosition { get; set; } = new Vector3()
        {
            X = 1.5f,
            Y = 0.02f,
            Z = 1.1f
        };
        /// <summary>
        /// Rotation of the overlay while inside the mods menu, near the mods panels
        /// </summary>
        public Vector3 MenuRotation { get; set; } = new Vector3()
        {
            X = 90,
            Y = 0,
            Z = 0
        };
        /// <summary>
        /// Position of the overlay while in-game
        /// </summary>
        public Vector3 InGamePosition { get; set; } = new Vector3()
        {
            X = 3,
            Y = 5.4f,
            Z = 8.6f
        };
        /// <summary>
        /// Rotation of the overlay while in-game
        /// </summary>
        public Vector3 InGameRotation { get; set; } = new Vector3()
        {
            X = -15,
            Y = 0,
            Z = 0
        };
    }
}
