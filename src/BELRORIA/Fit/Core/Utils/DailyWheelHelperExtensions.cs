/*
 * Finds which of an ordered list of calorie goals today's total is working towards, and how far it
 * has come from the previous goal.
 */
using System.Collections.Generic;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Utils
{
    public static class DailyWheelHelperExtensions
    {
        /// <summary>
        /// Which daily-wheel goal the calories are working towards, and how far along it.
        /// </summary>
        public class DailyWheelStatus
        {
            public DailyWheelGoal CurrentGoal { get; set; }
            public float Progress { get; set; }
        }

        public static DailyWheelStatus GetWheelStatusForCals(List<DailyWheelGoal> goals, float todayCalories)
        {
            var status = new DailyWheelStatus();
            // With no goals, CurrentGoal stays null and Progress stays 0.
            if (goals == null || goals.Count == 0)
                return status;
            float previousGoal = 0;
            // Stops at the first goal not yet reached. For goals 100, 200 and 300 with 150
            // calories, the current goal is 200, the previous is 100, and progress is 0.5.
            foreach (var goal in goals)
            {
                status.CurrentGoal = goal;
                if (todayCalories < goal.Goal)
                    break;
                previousGoal = goal.Goal;
            }
            var span = status.CurrentGoal.Goal - previousGoal;
            // Past the last goal, previous equals current, so span is 0 and progress is 1.
            status.Progress = span > 0 ? System.Math.Min(1f, (todayCalories - previousGoal) / span) : 1f;
            return status;
        }
    }
}
