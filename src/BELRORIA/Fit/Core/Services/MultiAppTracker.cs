/*
 * Combines several app trackers behind one tracker interface. The constructor subscribes to each
 * inner tracker's AppChanged and re-raises it from the composite's own AppChanged. SetLastApp,
 * Start and Stop fan out to every inner tracker in list order.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    public class MultiAppTracker : IAppTracker
    {
        ILogger _logger;
        IList<IAppTracker> _appTrackers;
        /// <summary>
        /// Subscriptions are made once here, so trackers added to the list later are never hooked
        /// up, and the composite never unsubscribes.
        /// </summary>
        public MultiAppTracker(ILogger<MultiAppTracker> logger, IList<IAppTracker> appTrackers)
        {
            _logger = logger;
            _appTrackers = appTrackers;
            // Hook up all tracker change events
            foreach (var tracker in _appTrackers)
            {
                tracker.AppChanged += Tracker_AppChanged;
            }
        }
        /// <summary>
        /// The inner tracker's sender is passed through unchanged, so subscribers can tell which
        /// tracker reported the change.
        /// </summary>
        private void Tracker_AppChanged(object? sender, AppTrackerEventArgs e)
        {
            AppChanged?.Invoke(sender, e);
        }
        public event EventHandler<AppTrackerEventArgs>? AppChanged;
        public void SetLastApp(TrackedAppInfo appInfo)
        {
            foreach (var tracker in _appTrackers)
            {
                tracker.SetLastApp(appInfo);
            }
        }
        // Always reports available; Start starts each available tracker and stops the rest
        public bool IsAvailable => true;
        public void Start()
        {
            foreach (var tracker in _appTrackers)
            {
                if (tracker.IsAvailable)
                    tracker.Start();
                else
                    tracker.Stop();
            }
        }
        /// <summary>
        /// Stops every tracker whether or not it reports itself available.
        /// </summary>
        public void Stop()
        {
            foreach (var tracker in _appTrackers)
            {
                tracker.Stop();
            }
        }
    }
}
