/*
 * Runs the host example and the stub server as child dotnet processes and collects the helpers
 * that process-level tests share. StandIns locates a helper program's built assembly, reads log
 * files that may still be open, and polls a condition until a deadline. HostRun sends a command
 * script to the host on standard input, waits for it to exit, and keeps the combined output and
 * the time quitting took. StubServer picks a free loopback port, starts the server on it, and
 * waits until /status succeeds. PluginStartTests check the plug-in's startup, config file, quit
 * time and the scene labels on recorded activity.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>
    /// What the tests that run the stand-ins in their own processes share.
    /// </summary>
    public static class StandIns
    {
        /// <summary>
        /// A stand-in's assembly, built beside the tests, in the project's own bin or under an
        /// artifacts path.
        /// </summary>
        public static string Assembly(string project, string assembly)
        {
            // The test output folder's parent is named for the build configuration; for example,
            // .../bin/Debug/net10.0/ gives Debug.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // The first candidate climbs five levels from the test output to the stubs folder. The
            // second replaces the test project's name in the output path with the project's own.
            // First throws if neither file exists.
            return new[] {
                Path.Combine(AppContext.BaseDirectory, "../../../../../stubs", project, "bin", configuration, "net10.0", assembly),
                Path.Combine(AppContext.BaseDirectory.Replace("BELRORIA.Tests", project), assembly) }.Select(Path.GetFullPath).First(File.Exists);
        }

        /// <summary>The log files in a folder, read while they may still be written.</summary>
        public static string Logs(string folder) => !Directory.Exists(folder) ? "" : string.Concat(Directory.GetFiles(folder).Select(f =>
        {
            // Sharing ReadWrite and Delete lets this read open a file that another process still
            // has open for writing.
            using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }));

        /// <summary>Polls the condition until it holds; false when the timeout passes first.</summary>
        public static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            // The condition is checked before the deadline, with a 200 ms sleep between tries, so
            // a condition that already holds returns true without waiting.
            for (var deadline = DateTime.UtcNow + timeout; !condition(); System.Threading.Thread.Sleep(200))
                if (DateTime.UtcNow > deadline) return false;
            return true;
        }
    }

    /// <summary>
    /// The game's part played by examples/HostRun in its own process (the game stand-in holds one
    /// game per process), with a script of player commands.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        /// <summary>
        /// A fresh folder per run, which becomes the host's working directory.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "belroria-host-" + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; }
        public TimeSpan QuitTime { get; private set; }

        public HostRun()
        {
            // Created up front because the process cannot start in a working directory that does
            // not exist.
            Directory.CreateDirectory(Folder);
        }

        /// <summary>The services' data folder: cache, offline workouts, settings and logs.</summary>
        public string ServiceData => Path.Combine(Folder, "data", ".yurfit");

        /// <summary>The services' own log file.</summary>
        public string ServiceLog => StandIns.Logs(Path.Combine(ServiceData, "logs"));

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
                // Both output streams are read into tasks before any input is written, so the host
                // cannot stall on a full pipe while the test is still writing.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // Every "quit" is removed from the script, and one is sent as a separate final
                // line after the stopwatch starts. QuitTime then runs from that command to the end
                // of WaitForExit.
                process.StandardInput.Write(script.Replace("quit", ""));
                process.StandardInput.Flush();
                Stopwatch quit = null;
                if (script.Contains("quit"))
                {
                    quit = Stopwatch.StartNew();
                    process.StandardInput.WriteLine("quit");
                }
                // Closing input tells the host the script has ended.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(180000), "HostRun did not end");
                QuitTime = quit?.Elapsed ?? TimeSpan.Zero;
                // Standard output comes first, then standard error, in one string used for
                // assertions and failure messages.
                Output = output.Result + error.Result;
            }
            // Returning this lets construction and Play be chained inside a using statement.
            return this;
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    /// <summary>
    /// stubs/Server, the web and sign-in services' stand-in, in its own process on a free loopback
    /// port.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process _process;
        public readonly string Url;
        public readonly System.Net.Http.HttpClient Client;

        public StubServer()
        {
            // Binding to port 0 makes the OS pick a free port, which is read and released so the
            // server can bind to it.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(StandIns.Assembly("Server", "BelroriaStubServer.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(Url);
            _process = Process.Start(start);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Client = new System.Net.Http.HttpClient { BaseAddress = new Uri(Url) };
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // A failed connection surfaces from .Result as an AggregateException. It is
                    // retried every 200 ms until the 30 s deadline, after which the filter no
                    // longer matches and the exception propagates.
                    if (Client.GetAsync("/status").Result.IsSuccessStatusCode) break;
                }
                catch (AggregateException) when (DateTime.UtcNow < deadline)
                {
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        public string Get(string path) => Client.GetStringAsync(path).Result;

        public string Post(string path, string json = "{}") => Client.PostAsync(path, new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

        /// <summary>Stops the server's process, so requests to it hang, or lets it run on.</summary>
        public void Suspend(bool suspended) => Process.Start("kill", new[] { suspended ? "-STOP" : "-CONT", _process.Id.ToString() }).WaitForExit();

        public void Dispose()
        {
            // Kills the whole process tree, ignoring errors, before the HTTP client is disposed.
            try { _process.Kill(true); } catch { }
            Client.Dispose();
        }
    }

    [Collection("Port 11010")]
    public class PluginStartTests
    {
        [Fact]
        public void The_plugin_starts_its_services_in_process_writes_its_config_and_quits_promptly()
        {
            // With no server given, the plug-in must set up its services in process. QuitTime must
            // stay under 20 s.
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
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // A first run logs in, so the second run starts with the state it saved.
                host.Play(LoginTests.LogInAndQuit, server.Url);
                // The song and the tutorial are moved in; the menu between scenes is still, and the
                // editor (where tracking pauses) is held for 5 s.
                host.Play("menu\nwait 2\nsong Believer Hard\nswing 15\nmenu\nwait 3\ntutorial\nswing 15\nmenu\nwait 3\neditor\nwait 5\nleave-editor\nwait 3\nquit\n", server.Url);
                // Single throws unless the server recorded exactly one workout.
                var stretches = JObject.Parse(server.Get("/stub/workouts"))["workouts"].Single()["activity"];
                // Groups activity stretches by tag (untagged ones under ""), summing left-hand
                // distance and summing duration converted from ms to seconds. For example,
                // stretches of 3000 ms and 2500 ms under one tag give 5.5 s.
                var scenes = stretches.GroupBy(a => (string)a["tag"] ?? "").ToDictionary(g => g.Key, g => (moved: g.Sum(a => (double)a["leftDistanceTravelled"]), seconds: g.Sum(a => (double)a["duration"]) / 1000));
                // Every stretch is listed in the assertion message, so a failure shows what was
                // recorded.
                string all = string.Join("\n", stretches.Select(a => $"{a["tag"]} {a["duration"]} ms {a["leftDistanceTravelled"]} m"));
                Assert.True(scenes["Believer - Hard"].moved > 1 && scenes["Tutorial"].moved > 1, all);
                Assert.True(scenes["Main Menu"].moved < 0.5, all);
                // The 5 s spent in the editor must come out between 4 and 7 s.
                Assert.InRange(scenes["Level Editor"].seconds, 4, 7);
            }
        }
    }
}
