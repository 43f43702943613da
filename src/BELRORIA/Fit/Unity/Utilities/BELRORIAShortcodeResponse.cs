/*
 * Holds the code endpoint's reply: JsonProperty lets the deserializer fill the internal fields,
 * and three public properties expose them.
 */
#nullable disable
namespace BELRORIA.Fit.Unity.Utilities
{
    using Newtonsoft.Json;

    public class BELRORIAShortcodeResponse
    {
        [JsonProperty]
        internal string shortcode;

        /// <summary>
        /// Unix milliseconds, compared with the current time in the polling loop.
        /// </summary>
        [JsonProperty]
        internal long expires;

        /// <summary>
        /// Delay between polls, used by the loop as milliseconds.
        /// </summary>
        [JsonProperty]
        internal int interval;

        [JsonProperty]
        internal string devicecode;

        [JsonProperty]
        internal string verification_url;

        public string ShortCode => this.shortcode;

        public string VerificationURL => this.verification_url;

        public long ExpiresAt => this.expires;
    }
}
