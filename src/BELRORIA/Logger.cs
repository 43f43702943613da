/*
 * Shared holder for the IPA logger, which stays null until Plugin.Init assigns it.
 */
using System.Diagnostics.CodeAnalysis;

namespace BELRORIA
{
    internal static class Logger
    {
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Logger is static")]
        public static IPA.Logging.Logger log { get; set; }
    }
}
