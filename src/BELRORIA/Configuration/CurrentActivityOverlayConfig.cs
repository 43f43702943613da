using Newtonsoft.Json;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Interfaces;
using BELRORIA.ViewControllers;

namespace BELRORIA.Configuration
{
    /// <summary>
    /// Settings for the current-activity overlay, stored inside PluginConfig's JSON file. Its
    /// in-game default (0, 5.4, 8.6) is also the target of PluginConfig.ResetCacheForDefaultValues,
    /// so a change here needs the matching X and Y check changed there.
    /// </summary>
    public class CurrentActivityOverlayConfig : IActivityOverlay
    {
        public BELRORIASettingsViewController.OverlayVisibilityStates Visibility { get; set; }
		/// <summary>
		/// Has no initializer, so it stays false unless the config file sets it.
		/// </summary>
		public bool AllowMovement { get; set; }

        /// <summary>
        /// Position of the overlay while inside the mods menu, near the mods panels
        /// </summary>
        public Vector3 MenuPosition { get; set; } = new Vector3()
        {
            X = 0,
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
            X = 0,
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
        /// <summary>
        /// Whether we show time in the overlay
        /// </summary>
        public bool ShowTime { get; set; } = true;
    }
}
