/*
 * Serializable overlay preferences covering display mode, trigger buttons, visibility toggles and
 * placement, each with a default.
 */
using System;

namespace BELRORIA.Fit.Core.Models
{
    [Serializable]
    public class OverlaySettings
    {
        public enum OverlayDisplayMode
        {
            /// <summary>
            /// Explicit values 0–3 keep the numbers fixed even if the members are reordered.
            /// </summary>
            Disabled = 0,
            ShowOnTrigger = 1,
            ToggleOnTrigger = 2,
            AlwaysShow = 3
        }

        /// <summary>
        /// The default trigger sets the same bits (136) in both hands' first flag word; with
        /// ButtonState.Matches, every set bit must also be present in the compared state.
        /// </summary>
        public ButtonState TriggerButtonState { get; set; } = new ButtonState() { 
            LeftButtonFlags1 = 136u, 
            RightButtonFlags1 = 136u 
        };
        
        public OverlayDisplayMode OverlayMode = OverlayDisplayMode.ShowOnTrigger;
        
        public int OverlayShowForSec = 10;

        public bool ShowPowerOn = true;

        public bool ShowStartApp = true;

        public bool ShowEstHr = true;

        public float Yaw = -1f;
        public float Pitch = 25f;
        public float Distance = 0.8f;

        public bool IsHeadlocked = false;
        public float Scale = 1f;
        public float Rotation = 0f;
        public bool ShorHrComparison;
    }
}
