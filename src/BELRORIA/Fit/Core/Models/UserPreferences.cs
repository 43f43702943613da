/*
 * Pairs a WatchConfig with a Last_modified stamp. Stub is a default that assigns widget type IDs
 * to the face and four sleeve positions. Stub returns the same instance on every read, so changes
 * made to it are seen by all callers.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Watch;

namespace BELRORIA.Fit.Core.Models
{
	public class UserPreferences
	{
		public WatchConfig WatchConfig { get; set; }
		public long Last_modified { get; set; }

		public static UserPreferences Stub { get; } = new UserPreferences
		{
			WatchConfig = new WatchConfig
			{
				Widgets = new WidgetAppConfigList
				{
					{ WidgetPosition.Face, new WidgetConfig { WidgetTypeID = "BELRORIA_TodayCalories" } },
					{ WidgetPosition.Sleeve1, new WidgetConfig { WidgetTypeID = "BELRORIA_Squats" } },
					{ WidgetPosition.Sleeve2, new WidgetConfig { WidgetTypeID = "BELRORIA_Time" } },
					{ WidgetPosition.Sleeve3, new WidgetConfig { WidgetTypeID = "BELRORIA_HeartRate" } },
					{ WidgetPosition.Sleeve4, new WidgetConfig { WidgetTypeID = "BELRORIA_Level" } }
				}
			}
		};	
	}
}
