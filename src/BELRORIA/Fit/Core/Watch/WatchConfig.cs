/*
 * Maps each WidgetPosition to a WidgetConfig holding a widget type id, using a dictionary subclass
 * that adds no members.
 */
using System.Collections.Generic;

namespace BELRORIA.Fit.Core.Watch
{
    public class WatchConfig
    {
        public WidgetAppConfigList Widgets { get; set; }
    }

    public class WidgetAppConfigList : Dictionary<WidgetPosition, WidgetConfig>
    {
    }

    public class WidgetConfig
    {
        public string WidgetTypeID { get; set; }
    }
}
