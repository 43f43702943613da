namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// A client local status update on update progress
    /// </summary>
    public class ClientUpdateStatus
    {
        /// <summary>
        /// Pairs the update state with the version string it applies to.
        /// </summary>
        public UpdateStatus CurrentUpdateStatus { get; set; }

        public string VersionNumber { get; set; }
    }
}
