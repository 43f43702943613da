using System.Collections.Generic;

namespace BELRORIA.Fit.Core.Watch
{
    /// <summary>
    /// A widget app the user has installed, as listed by the apps endpoint.
    /// </summary>
    public class WidgetApp
    {
        public string WidgetAppID { get; set; }
        public string AppVersion { get; set; }
        public List<PlatformFlatWidgetAppResource> Resources { get; set; } = new List<PlatformFlatWidgetAppResource>();
    }
}
