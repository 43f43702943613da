/*
 * Snapshot of a user's level standing. It holds the current level, XP and color, plus the next
 * level with its required XP, color and progress percent as a float.
 */
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
	public class UserLevelInfo
	{
		public int CurrentLevel { get; set; }
		public int CurrentXP { get; set; }
		public int CurrentLevelRequiredXP { get; set; }
		public string CurrentLevelColor { get; set; }

		public int NextLevel { get; set; }
		public float NextLevelProgressPercent { get; set; }
		public int NextLevelRequiredXP { get; set; }
		public string NextRankColor { get; set; }
	};
}
