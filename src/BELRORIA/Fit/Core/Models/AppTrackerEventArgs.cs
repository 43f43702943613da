/*
 * Tracker event payload: the event type, the tracked app's info and a process ID.
 */
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Models
{
    public class AppTrackerEventArgs
    {
        public AppTrackerEventType EventType { get; set; }
        public TrackedAppInfo AppInfo { get; set; }
        public int PID { get; set; }
    }
}
