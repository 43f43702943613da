/*
 * Hands an event notification to a list of local notifiers in order, stopping at the first whose
 * TryShowNotification returns true; an exception from any notifier is logged, not rethrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models.WebSocketMessages;

namespace BELRORIA.Fit.Core.Services
{
    public class LocalNotifierManager : ILocalNotifierManager
    {
        private IList<ILocalNotifier> _notifiers;
        private ILogger _logger;
        public LocalNotifierManager(ILogger<LocalNotifierManager> logger, IList<ILocalNotifier> notifiers)
        {
            _logger = logger;
            _notifiers = notifiers;
        }
        public void SendLocalNotification(EventNotificationData notification)
        {
            try
            {
                foreach (var notifier in _notifiers)
                {
                    // The first notifier that accepts wins and the rest are never tried, so list
                    // order sets priority.
                    if (notifier.TryShowNotification(notification))
                        return;
                }
            }
            catch(Exception e)
            {
                // Because the catch sits outside the loop, an exception from one notifier also
                // skips every notifier after it.
                _logger.LogError(e, $"Exception trying to send local notification");
            }
        }
    }
}
