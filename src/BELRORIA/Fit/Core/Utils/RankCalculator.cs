/*
 * Turns a total XP count into a Rank. The level list is sorted once by required_xp. CalcRank then
 * picks the highest level reached and the lowest level not yet reached, and reports what
 * percentage of the gap between them is covered. At the top level both bounds are the same level,
 * the gap is zero and progress is reported as 100.
 */
using System.Collections.Generic;
using System.Linq;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    public class RankCalculator
    {
        private List<Level> _levels;
        public RankCalculator(List<Level> levels)
        {
            _levels = levels.OrderBy(x => x.required_xp).ToList();
        }

        public Rank CalcRank(int totalXP)
        {
            // Callers must pass totalXP no lower than the smallest required_xp, since currentLevel
            // is dereferenced below.
            var currentLevel = _levels.LastOrDefault(x => x.required_xp <= totalXP);
            var nextLevel = _levels.FirstOrDefault(x => x.required_xp > totalXP);
            if (nextLevel == null)
            {
                nextLevel = currentLevel;
            }
            int currentLevelXP = currentLevel.required_xp;
            int nextLevelXP = nextLevel.required_xp;
            int xpProgress = totalXP - currentLevel.required_xp;
            int xpRequiredForLevelUp = nextLevel.required_xp - currentLevel.required_xp;
            float levelProgress = 0;
            if (xpRequiredForLevelUp < 1)
            {
                levelProgress = 100;
            }
            else
            {
                // Example: levels at 0, 100 and 250 XP with totalXP 160 give 60 / 150 * 100 = 40;
                // the int cast on return truncates, so 39.9 becomes 39.
                levelProgress = (float)xpProgress / xpRequiredForLevelUp * 100;
            }
            return new Rank(currentLevelXP, nextLevelXP, (int)levelProgress, currentLevel, totalXP);
        }
    }
    public class Rank
    {
        public Rank(int levelStartXP, int nextLevelXP, int levelPercentComplete, Level currentLevel, int totalXP)
        {
            LevelStartXP = levelStartXP;
            NextLevelXP = nextLevelXP;
            LevelPercentComplete = levelPercentComplete;
            CurrentLevel = currentLevel;
            TotalXP = totalXP;
        }

        public int LevelStartXP { get; private set; }
        public int NextLevelXP { get; private set; }
        public int LevelPercentComplete { get; private set; }
        public Level CurrentLevel { get; private set; }
        public int TotalXP { get; private set; }
    }
}
