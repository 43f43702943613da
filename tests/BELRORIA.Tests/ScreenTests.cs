/*
 * Checks the floating panels the game host prints at each "show" and the settings it saves to its
 * config file. Panel picks one panel's lines out of the output by title, so fields can be read by
 * position. The second test changes settings in the menu and drags a panel both in the menu and
 * during a song. It then reads the config JSON back and the printed positions.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELRORIA.Tests
{
    [Collection("Port 11010")]
    public class ScreenTests
    {
        /// <summary>
        /// The texts of the panel whose first text is the given title, at each `show`.
        /// </summary>
        private static string[][] Panel(HostRun host, string title)
        {
            // A panel line starts with "Floating: " and contains ": " + title + " | ". The text
            // from the title on is split on " | ", so field 0 is the title. For example,
            // "Floating: P: CURRENT ACTIVITY | 5 | a" gives {"CURRENT ACTIVITY", "5", "a"}.
            return host.Output.Split('\n').Where(l => l.StartsWith("Floating: ") && l.Contains(": " + title + " | "))
                .Select(l => l.Substring(l.IndexOf(": " + title) + 2).Split(" | ")).ToArray();
        }

        [Fact]
        public void The_current_activity_panel_shows_the_burn_while_swinging_and_rests_when_still()
        {
            // One "show" after swinging in a song and one after 20 of standing still, so two panel
            // readings are expected.
            using (var host = new HostRun().Play("menu\nwait 1\nsong Believer Expert\nswing 30\nshow\nstill 20\nshow\nquit\n"))
            {
                var shown = Panel(host, "CURRENT ACTIVITY");
                Assert.True(shown.Length == 2, host.Output);
                // InvariantCulture parses a dot as the decimal point whatever the machine's
                // locale.
                float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
                Assert.True(Number(shown[0][1]) > 0, string.Join(" | ", shown[0]));
                Assert.True(Number(shown[0][5]) > 60, string.Join(" | ", shown[0]));
                // After standing still, field 5 must read exactly "0", where during swinging it
                // was over 60.
                Assert.Equal("0", shown[1][5]);
            }
        }

        [Fact]
        public void Settings_and_a_dragged_panel_are_saved_to_the_config_file_and_applied()
        {
            // Settings are changed on the menu screen and left with "back", then the panel is
            // dragged once in the menu and once during a song.
            using (var host = new HostRun().Play("menu\nwait 1\nmenu-button\nset allow-movement-current true\nset show-time-current false\nset level-visibility Never\nback\ndrag CURRENT_ACTIVITY 0.5 1 1.5\nwait 1\nshow\n" +
                "song Believer Hard\nwait 2\ndrag CURRENT_ACTIVITY -0.8 4.2 7.5\nwait 2\nshow\nquit\n"))
            {
                var config = JObject.Parse(File.ReadAllText(host.ConfigFile));
                var current = config["CurrentActivityOverlay"];
                Assert.True((bool)current["AllowMovement"]);
                Assert.False((bool)current["ShowTime"]);
                Assert.Equal(1.5f, (float)current["MenuPosition"]["Z"]);
                // The visibility chosen as Never is stored as the number 3, and the level panel is
                // printed as hidden.
                Assert.Equal(3, (int)config["LevelOverlay"]["Visibility"]);
                Assert.Contains(host.Output.Split('\n'), l => l.StartsWith("Floating: LevelViewController hidden"));
                // Dropped during a song, the panel stays where it was put.
                Assert.Equal(7.5f, (float)current["InGamePosition"]["Z"]);
                // The printed position uses two decimals for each coordinate.
                Assert.Contains("CurrentActivityViewController visible at (-0.80, 4.20, 7.50)", host.Output);
            }
        }
    }
}
