/*
 * Per-file cache metadata (hash, ETag, timestamp, cached filename), plus a string-keyed dictionary
 * of it marked NoCamelCaseJson.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
    public class CachedFileMetadata
    {
        public string Hash { get; set; }

        public string ETag { get; set; }

        public long Timestamp { get; set; }

        public string CachedFilename { get; set; }
    }

    [NoCamelCaseJson()]
    public class CachedFileList : Dictionary<string, CachedFileMetadata>
    {

    }
}
