/*
 * Formats a count of seconds as m:ss, or as h:mm:ss once it reaches an hour. For example, 3725
 * gives 1:02:05, 65 gives 1:05, and 7 gives 0:07.
 */
namespace BELRORIA.Fit.Unity.Utilities
{
    public class TimeUtils
    {
        public static string FormatTime(int seconds)
        {
            var secondsLeft = seconds;
            var hours = 0;
            var mins = 0;
            if (secondsLeft >= 3600)
            {
                // Hours left
                hours = secondsLeft / 3600;
                secondsLeft = secondsLeft % 3600;
            }

            if (secondsLeft >= 60)
            {
                // Mins left
                mins = secondsLeft / 60;
                secondsLeft = secondsLeft % 60;
            }

            var formattedTime = "";
            if (hours > 0)
            {
                formattedTime = hours + ":" + mins.ToString("D2") + ":" + secondsLeft.ToString("D2");
            }
            else
            {
                // Minutes are unpadded in this form, so 600 gives 10:00 and 540 gives 9:00.
                formattedTime = mins + ":" + secondsLeft.ToString("D2");
            }

            return formattedTime;
        }
    }
}
