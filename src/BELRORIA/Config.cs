/*
 * Holds the plugin's settings: placement and behaviour for three activity overlays, plus
 * plugin-wide flags. Each overlay class implements IActivityOverlay with the same members, so
 * callers can handle them through that interface. PluginConfig starts with one default instance of
 * each overlay class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BELRORIA.ViewControllers;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Interfaces;

namespace BELRORIA
{
    public class CurrentActivityOverlayConfig : IActivityOverlay
    {
        public BELRORIASettingsViewController.OverlayVisibilityStates Visibility { get; set; }
        public bool AllowMovement { get; set; }
        /// <summary>
        /// In menus the three overlays sit side by side: X is 0 here, 1.5 for daily and -1.5 for
        /// level. All share Y 0.01, Z 1.1 and a 90 degree turn about X.
        /// </summary>
        public Vector3 MenuPosition { get; set; } = new Vector3 { X = 0f, Y = 0.01f, Z = 1.1f };
        public Vector3 MenuRotation { get; set; } = new Vector3 { X = 90, Y = 0f, Z = 0f };
        /// <summary>
        /// In game the spacing doubles: X is 0, 3 and -3, all at Y 5.4 and Z 11.6, each tilted -15
        /// degrees about X.
        /// </summary>
        public Vector3 InGamePosition { get; set; } = new Vector3 { X = 0f, Y = 5.4f, Z = 11.6f };
        public Vector3 InGameRotation { get; set; } = new Vector3 { X = -15, Y = 0f, Z = 0f };

        /// <summary>
        /// Only this overlay has a ShowTime option, on by default.
        /// </summary>
        public bool ShowTime { get; set; } = true;
    }

    public class DailyActivityOverlayConfig : IActivityOverlay
    {
        public BELRORIASettingsViewController.OverlayVisibilityStates Visibility { get; set; }
        public bool AllowMovement { get; set; }
        public Vector3 MenuPosition { get; set; } = new Vector3 { X = 1.5f, Y = 0.01f, Z = 1.1f };
        public Vector3 MenuRotation { get; set; } = new Vector3 { X = 90, Y = 0f, Z = 0f };
        public Vector3 InGamePosition { get; set; } = new Vector3 { X = 3f, Y = 5.4f, Z = 11.6f };
        public Vector3 InGameRotation { get; set; } = new Vector3 { X = -15, Y = 0f, Z = 0f };
    }

    public class LevelOverlayConfig : IActivityOverlay
    {
        public BELRORIASettingsViewController.OverlayVisibilityStates Visibility { get; set; }
        public bool AllowMovement { get; set; }
        public Vector3 MenuPosition { get; set; } = new Vector3 { X = -1.5f, Y = 0.01f, Z = 1.1f };
        public Vector3 MenuRotation { get; set; } = new Vector3 { X = 90, Y = 0f, Z = 0f };
        public Vector3 InGamePosition { get; set; } = new Vector3 { X = -3f, Y = 5.4f, Z = 11.6f };
        public Vector3 InGameRotation { get; set; } = new Vector3 { X = -15, Y = 0f, Z = 0f };
    }

    public class PluginConfig
    {
        /// <summary>
        /// The overlay shows by default, while RegenerateConfig and AnnouncementVersion start at
        /// false and 0.
        /// </summary>
        public bool ShowOverlay = true;
        public bool RegenerateConfig;

        /// <summary>
        /// Each overlay config is built with its defaults, so a new PluginConfig holds no null
        /// overlay settings.
        /// </summary>
        public CurrentActivityOverlayConfig CurrentActivityOverlay = new CurrentActivityOverlayConfig();
        public DailyActivityOverlayConfig DailyActivityOverlay = new DailyActivityOverlayConfig();
        public LevelOverlayConfig LevelOverlay = new LevelOverlayConfig();


        public int AnnouncementVersion;
    }
}
