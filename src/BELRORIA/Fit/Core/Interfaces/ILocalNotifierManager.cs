/*
 * Dispatches an EventNotificationData as a local notification and returns no result.
 */
using BELRORIA.Fit.Core.Models.WebSocketMessages;

namespace BELRORIA.Fit.Core.Interfaces
{
    public interface ILocalNotifierManager
    {
        void SendLocalNotification(EventNotificationData notification);
    }
}
