namespace BELRORIA.Fit.Core.Watch
{
    /// <summary>
    /// One downloadable file of a widget app; its address is relative to the widget root.
    /// </summary>
    public class PlatformFlatWidgetAppResource
    {
        public string WidgetAppResourceID { get; set; }
        public WidgetAppFeatureType FeatureType { get; set; }
        public string Path { get; set; }
    }
}
