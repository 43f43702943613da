/*
 * Game-specific calorie-tracking settings, with two sample instances and a Matches check that
 * decides whether two documents agree on the compared fields.
 */
using Newtonsoft.Json;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
    public class GameDocument
    {
        public static GameDocument Stub
        {
            get
            {
                return new GameDocument()
                {
                    CoverURL = null,
                    DisableCalorieTracking = false,
                    SdkCalorieSubmission = false,
                    YURcoeff =  20.89f,
                    Last_modified = (long)1000
                };
            }
        }

        /// <summary>
        /// Differs from Stub only in GameName, which is "Nothing" here and null in Stub; each
        /// getter returns a new instance.
        /// </summary>
        public static GameDocument NoGame
        {
            get
            {
                return new GameDocument()
                {
                    GameName = "Nothing",
                    CoverURL = null,
                    DisableCalorieTracking = false,
                    SdkCalorieSubmission = false,
                    YURcoeff = 20.89f,
                    Last_modified = (long)1000
                };
            }
        }

        public string GameID { get; set; }


        /// <summary>
        /// Pins the JSON property name to exactly "YURcoeff".
        /// </summary>
        [JsonProperty("YURcoeff")]
        public float YURcoeff { get; set; }

        public bool SdkCalorieSubmission { get; set; }

        public bool DisableCalorieTracking { get; set; }

        public string CoverURL { get; set; }

        public long? Last_modified { get; set; }

        /// <summary>
        /// Check if a doc has the right content, compare last modified e.g. to check if it's updated.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public bool Matches(GameDocument doc)
        {
            if (doc == null)
            {
                return false;
            }
            // GameName and DisableCalorieTracking are not compared, so documents that differ only
            // there still match. YURcoeff uses exact float equality, and two null Last_modified
            // values count as equal.
            return   this.GameID == doc.GameID && (this.CoverURL == null && doc.CoverURL == null || (this.CoverURL != null && this.CoverURL == doc.CoverURL)) 
                && this.SdkCalorieSubmission == doc.SdkCalorieSubmission && this.YURcoeff == doc.YURcoeff 
                && (this.Last_modified == doc.Last_modified);
        }

        public string GameName { get; set; }
    }
}
