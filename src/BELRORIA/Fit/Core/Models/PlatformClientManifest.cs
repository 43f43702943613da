using System;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// Guarantees asset integrity for extra platform client downloads.
    /// </summary>
    public class PlatformClientManifest
    {
        /// <summary>
        /// Human-readable version number, e.g. 'v1.3'
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Download URL.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// SHA512 integrity
        /// </summary>
        public string Hash { get; set; }
    }
}
