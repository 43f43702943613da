/*
 * Icon kinds for event notifications; the warning value is spelled Warn, not Warning as in
 * NotificationIconType.
 */
namespace BELRORIA.Fit.Core.Models.WebSocketMessages
{
    public enum EventNotificationIconType
    {
        None,
        Info,
        Warn,
        Critical
    }
}
