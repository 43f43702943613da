// The game's part: starts the plug-in as its loader would, runs frames, and plays the player from
// commands on stdin (one a line; see Usage). Options: --server <url> points every web address of
// the plug-in at that server (the BELRORIA_SERVICE_URL setting); --data <dir> is where the game
// keeps its data and the user's local application data (default: the current user's).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using StandIn;
using UnityEngine;
using UnityEngine.XR;

namespace HostRun
{
    public static class Program
    {
        const string Usage = @"commands:
  menu | song <name> [difficulty] [360] | tutorial | editor | leave-editor
  swing <seconds> | still <seconds> | wait <seconds>
  click <action-or-id> | select <list-id> <index-or-text> | set <value-name> <value> | type <text> | back
  menu-button | mod-settings | drag <panel-text> <x> <y> <z>
  show | quit";

        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--server") Environment.SetEnvironmentVariable("BELRORIA_SERVICE_URL", args[i + 1]);
                else if (args[i] == "--data")
                {
                    // The game's data folder and this user's local application data.
                    Host.PersistentDataPath = Path.GetFullPath(Path.Combine(args[i + 1], "persistent"));
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(args[i + 1]));
                }
            }
            Host.InstallSynchronizationContext();
            Host.SetBrowser(Browse);
            Host.StartPlugin(typeof(BELRORIA.Plugin), Host.CreateLogger("BELRORIA"));
            Host.RunUntil(() => BELRORIA.Fit.Unity.CoreServiceManager.Initialized, TimeSpan.FromSeconds(15));

            string line;
            while (!Host.HasQuit && (line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    Run(words);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                Host.RunFrames(2);
            }
            Host.Quit(TimeSpan.FromSeconds(30));
            // The game's process ends with its quit, whatever threads are left.
            Environment.Exit(Host.ExitCode);
            return Host.ExitCode;
        }

        static void Run(string[] words)
        {
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "menu": Host.LoadMenu(); break;
                case "song":
                    var difficulty = words.Length > 2 && Enum.TryParse<BeatmapDifficulty>(words[2], true, out var d) ? d : BeatmapDifficulty.Expert;
                    Host.PlaySong(words[1].Replace('_', ' '), difficulty, words.Contains("360"));
                    break;
                case "tutorial": Host.PlayTutorial(); break;
                case "editor": Host.OpenLevelEditor(); break;
                case "leave-editor": Host.LoadMenu(); break;
                case "swing": Move(Seconds(words), true); break;
                case "still": Move(Seconds(words), false); break;
                case "wait": Host.Run(TimeSpan.FromSeconds(Seconds(words))); break;
                case "click": Host.Click(rest); break;
                case "select": Host.SelectCell(words[1], int.TryParse(words[2], out var index) ? index : Host.ListItems(words[1]).ToList().FindIndex(t => t.StartsWith(string.Join(" ", words.Skip(2))))); break;
                case "set": Host.SetValue(words[1], string.Join(" ", words.Skip(2))); break;
                case "type": Host.TypeText(rest); break;
                case "back": Host.PressBackButton(); break;
                case "menu-button": Host.ClickMenuButton("BELRORIA.fit"); break;
                case "mod-settings": Host.OpenModSettings("BELRORIA.fit"); break;
                case "drag":
                    var panel = Host.FindFloatingScreen(words[1].Replace('_', ' '));
                    Host.DragFloatingScreen(panel.Screen, new Vector3(Number(words[2]), Number(words[3]), Number(words[4])), Quaternion.identity);
                    break;
                case "show": Console.WriteLine(Host.Describe()); break;
                case "quit": Host.Quit(TimeSpan.FromSeconds(30)); break;
                default: Console.WriteLine(Usage); break;
            }
        }

        static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        static double Seconds(string[] words) => words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 1;

        /// <summary>
        /// Holds the headset still and either swings both controllers 0.5 m back and forth once a
        /// second or holds them still, for the given seconds of frames.
        /// </summary>
        static void Move(double seconds, bool swinging)
        {
            var start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalSeconds < seconds && !Host.HasQuit)
            {
                float t = (float)(DateTime.UtcNow - start).TotalSeconds;
                float offset = swinging ? 0.25f * (float)Math.Sin(t * 2 * Math.PI) : 0;
                Host.SetPose(XRNode.Head, new Vector3(0, 1.7f, 0), Quaternion.identity);
                Host.SetPose(XRNode.LeftHand, new Vector3(-0.3f + offset, 1.2f, 0.3f), Quaternion.identity);
                Host.SetPose(XRNode.RightHand, new Vector3(0.3f - offset, 1.2f, 0.3f), Quaternion.identity);
                Host.RunFrames(1);
            }
        }

        /// <summary>
        /// The system browser: follows the address the plug-in opens, redirects included.
        /// </summary>
        static bool Browse(string url)
        {
            if (!url.StartsWith("http://127.0.0.1") && !url.StartsWith("http://localhost")) return false;
            using (var client = new HttpClient())
            {
                var response = client.GetAsync(url).GetAwaiter().GetResult();
                Console.WriteLine($"[browser] {url} -> {(int)response.StatusCode}");
            }
            return true;
        }
    }
}
