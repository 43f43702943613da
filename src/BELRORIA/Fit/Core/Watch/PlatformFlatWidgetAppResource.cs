namespace BELRORIA.Fit.Core.Watch
{
    /// <summary>
    /// One downloadable file of a widget app and the address it is downloaded from.
    /// </summary>
    public class PlatformFlatWidgetAppResource
    {
        public string WidgetAppResourceID { get; set; }
        public WidgetAppFeatureType FeatureType { get; set; }
        public string Url { get; set; }
    }
}
