/*
 * Says whether a notification body is plain text or HTML.
 */
namespace BELRORIA.Fit.Core.Models
{
    public enum NotificationBodyType
    {
        Text,
        Html
    }
}
