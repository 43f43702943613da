/*
 * One daily wheel goal: an integer target and its color string.
 */
using Newtonsoft.Json;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
    public class DailyWheelGoal
    {
        public int Goal { get; set; }

        public string Color { get; set; }
    }
}
