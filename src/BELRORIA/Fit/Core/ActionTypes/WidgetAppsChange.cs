/*
 * Serializable pipe action, tagged with its class name, that carries a source string and a list of
 * WidgetApp entries; the list reference is stored as passed, not copied.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.ActionTypes
{
    [System.Serializable]
    [PipeAction(nameof(WidgetAppsChange))]
    public class WidgetAppsChange : ActionBase
    {
        public WidgetAppsChange() { }

        public WidgetAppsChange(string source, List<WidgetApp> widgetApps) : this()
        {
            Source = source;
            WidgetApps = widgetApps;
        }

        public List<WidgetApp> WidgetApps { get; set; }
    }
}
