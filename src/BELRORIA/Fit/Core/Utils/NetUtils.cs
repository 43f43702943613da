namespace BELRORIA.Fit.Core.Utils
{
    public static class NetUtils
    {
        /// <summary>
        /// Makes every post fail as a network error, to try the offline paths.
        /// </summary>
        public static bool FORCE_OFFLINE = false;
    }
}
