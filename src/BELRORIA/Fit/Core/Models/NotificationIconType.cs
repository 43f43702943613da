/*
 * Icon choice for a notification; None is the default, value 0.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum NotificationIconType
    {
        None,
        Info,
        Warning,
        Critical
    }
}
