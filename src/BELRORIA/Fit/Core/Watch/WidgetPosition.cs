/*
 * Widget slots: one face and four numbered sleeves, with Face as value 0.
 */
namespace BELRORIA.Fit.Core.Watch
{
    public enum WidgetPosition
    {
        Face,
        Sleeve1,
        Sleeve2,
        Sleeve3,
        Sleeve4
    }
}
