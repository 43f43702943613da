using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>
    /// The game's part played by examples/HostRun in its own process (the game stand-in holds one
    /// game per process), with a script of player commands.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "belroria-host-" + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; }
        public TimeSpan QuitTime { get; private set; }

        public HostRun()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>The services' own log file.</summary>
        public string ServiceLog => string.Concat(Directory.GetFiles(Path.Combine(Folder, "data", ".yurfit", "logs")).Select(File.ReadAllText));

        public string ConfigFile => Path.Combine(Folder, "UserData", "BELRORIA Fit Calorie Tracker.json");

        public HostRun Play(string script, string server = null)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HostRun.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(Path.Combine(Folder, "data"));
            if (server != null)
            {
                start.ArgumentList.Add("--server");
                start.ArgumentList.Add(server);
            }
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(script.Replace("quit", ""));
                process.StandardInput.Flush();
                Stopwatch quit = null;
                if (script.Contains("quit"))
                {
                    quit = Stopwatch.StartNew();
                    process.StandardInput.WriteLine("quit");
                }
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(180000), "HostRun did not end");
                QuitTime = quit?.Elapsed ?? TimeSpan.Zero;
                Output = output.Result + error.Result;
            }
            return this;
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    [Collection("Port 11010")]
    public class PluginStartTests
    {
        [Fact]
        public void The_plugin_starts_its_services_in_process_writes_its_config_and_quits_promptly()
        {
            using (var host = new HostRun().Play("menu\nwait 1\nquit\n"))
            {
                Assert.True(File.Exists(host.ConfigFile), host.Output);
                Assert.Contains("Setting up Unity service! UseIPC: False", host.Output);
                Assert.Contains("Stopping service...", host.ServiceLog);
                Assert.True(host.QuitTime < TimeSpan.FromSeconds(20), host.QuitTime.ToString());
            }
        }

        [Fact]
        public void Scenes_label_the_workout()
        {
            using (var host = new HostRun().Play("menu\nwait 1\nsong Believer Hard\nwait 1\ntutorial\nwait 1\nmenu\neditor\nwait 1\nleave-editor\nwait 1\nquit\n"))
            {
                var labels = host.ServiceLog.Split('\n').Where(l => l.Contains("Set workout metadata to ")).Select(l => l.Substring(l.IndexOf(" to ") + 4).Split(" (")[0].Trim()).ToList();
                int next = 0;
                var expected = new[] { "Main Menu", "Believer - Hard", "Tutorial", "Level Editor", "Main Menu" };
                foreach (var label in labels)
                    if (next < expected.Length && label == expected[next]) next++;
                Assert.True(next == expected.Length, string.Join(", ", labels));
            }
        }
    }
}
