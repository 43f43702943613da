/*
 * Shows one notification and reports through the bool whether it was shown.
 */
using BELRORIA.Fit.Core.Models.WebSocketMessages;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ILocalNotifier
    {
        bool TryShowNotification(EventNotificationData notification);
    }
}
