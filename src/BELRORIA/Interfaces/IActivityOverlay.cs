using BELRORIA.Fit.Core.Models;
using BELRORIA.ViewControllers;

namespace BELRORIA.Interfaces
{
    /// <summary>
    /// The saved settings of one floating panel: when it shows, whether it can be moved, and where
    /// it stands in the menu and in a song.
    /// </summary>
    public interface IActivityOverlay
    {
        BELRORIASettingsViewController.OverlayVisibilityStates Visibility { get; set; }
        bool AllowMovement { get; set; }
        Vector3 MenuPosition { get; set; }
        Vector3 MenuRotation { get; set; }
        Vector3 InGamePosition { get; set; }
        Vector3 InGameRotation { get; set; }
    }
}
