using System;
using System.Linq;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// ButtonState is the result of the ButtonStateBuilder class, 
    /// with the 4 controller button flags set to indiciates which buttons to listen for and what the state should be.
    /// </summary>
    [Serializable()]
    public class ButtonState
    {
        public ButtonState()
        {

        }

        public ButtonState(ulong left, ulong right)
        {
            // Each 64-bit mask splits in two, high 32 bits to Flags2 and low 32 to Flags1. E.g.
            // 0x1_00000088 gives Flags2 1 and Flags1 0x88.
            RightButtonFlags2 = (uint)((right >> 32) & 0xFFFFFFFF);
            RightButtonFlags1 = (uint)(right & 0xFFFFFFFF);
            LeftButtonFlags2 = (uint)((left >> 32) & 0xFFFFFFFF);
            LeftButtonFlags1 = (uint)(left & 0xFFFFFFFF);
        }

        /// <summary>
        /// If the result button state has nothing set, consider it disabled.
        /// </summary>
        /// <returns>True if nothing is set, false, if something is set.</returns>
        public bool IsEmpty()
        {
            var ret = (RightButtonFlags1 | RightButtonFlags2 | LeftButtonFlags1 | LeftButtonFlags2) == 0;
            return ret;
        }

        /// <summary>
        /// Matching checks if all of the flag you set in this are set in compareTo.  
        /// This way, you can ignore button presses you don't care about.
        /// However, if nothing is set in this override, false will be returned.
        /// This way, if the toggle on/off trigger is enabled, it shows in response to any button press.
        /// compareTo is generally supplied from the button state capture class, BSM/UEM.
        /// </summary>
        /// <param name="compareTo"></param>
        /// <returns></returns>
        public bool Matches(ButtonState compareTo)
        {
            // An empty mask never matches, and neither does a null capture.
            if (this.IsEmpty() || compareTo == null)
            {
                return false;
            }
            // Subset test: every bit set here must also be set in compareTo. Extra bits there are
            // ignored.
            bool ret = ((RightButtonFlags1 & compareTo.RightButtonFlags1) == RightButtonFlags1) &&
                ((RightButtonFlags2 & compareTo.RightButtonFlags2) == RightButtonFlags2) &&
                ((LeftButtonFlags1 & compareTo.LeftButtonFlags1) == LeftButtonFlags1) &&
                ((LeftButtonFlags2 & compareTo.LeftButtonFlags2) == LeftButtonFlags2);
            return ret;
        }

        public uint RightButtonFlags1 { get; set; }
        public uint RightButtonFlags2 { get; set; }
        public uint LeftButtonFlags1 { get; set; }
        public uint LeftButtonFlags2 { get; set; }
    }
}
