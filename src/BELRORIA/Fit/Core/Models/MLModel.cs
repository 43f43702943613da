/*
 * Describes a downloadable model: its hash, download URL and last_modified value.
 */
namespace BELRORIA.Fit.Core.Models
{
    public class MLModel
    {
        public string Hash { get; set; }
        public string DownloadUrl { get; set; }
        public long last_modified { get; set; }
    }
}
