/*
 * Features a widget app can provide: a widget or an asset bundle.
 */
namespace BELRORIA.Fit.Core.Watch
{
    public enum WidgetAppFeatureType
    {
        Widget,
        AssetBundle
    }
}
