namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Tracking State Change payload for TrackingEvent
    /// </summary>
    public class TrackingStateChange
    {
        /// <summary>
        /// Carries a TrackingStateType together with a VRSystemType in one payload.
        /// </summary>
        public TrackingStateType State { get; set; }

        public VRSystemType SystemType { get; set; }
    }
}
