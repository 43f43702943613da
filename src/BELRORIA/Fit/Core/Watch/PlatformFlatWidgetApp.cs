using System.Linq;

namespace BELRORIA.Fit.Core.Watch
{
    /// <summary>
    /// A widget app with its resources looked up by feature.
    /// </summary>
    public class PlatformFlatWidgetApp
    {
        public PlatformFlatWidgetApp(WidgetApp app)
        {
            App = app;
        }

        public WidgetApp App { get; private set; }

        public bool TryGetResource(WidgetAppFeatureType featureType, out PlatformFlatWidgetAppResource resource)
        {
            resource = App?.Resources?.FirstOrDefault(x => x.FeatureType == featureType);
            return resource != null;
        }
    }
}
