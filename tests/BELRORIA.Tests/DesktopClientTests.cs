using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>
    /// stubs/Desktop, the desktop client's stand-in, in its own process listening on 127.0.0.1:11010
    /// with the web stand-in behind it.
    /// </summary>
    public sealed class DesktopClient : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// A fresh folder per instance under the system temp path. It is passed to the client as
        /// its data folder, and Log reads its logs subfolder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "belroria-desktop-" + Guid.NewGuid().ToString("N"));

        public DesktopClient(string server)
        {
            var dll = StandIns.Assembly("Desktop", "Desktop.dll");
            // The port is fixed, so wait out another run still holding it.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(500))
            {
                // A new completion source for each attempt. It turns true when the child prints
                // its listening line and false if the child exits first.
                // RunContinuationsAsynchronously stops the output-reading thread from running the
                // waiter inline.
                var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in new[] { dll, "--server", server, "--data", Folder }) start.ArgumentList.Add(arg);
                // The readonly field may be assigned here because this is the constructor; each
                // retry replaces the process killed in the previous attempt.
                _process = new Process { StartInfo = start, EnableRaisingEvents = true };
                _process.OutputDataReceived += (s, e) => { if (e.Data?.Contains("listening on 127.0.0.1:11010") == true) listening.TrySetResult(true); };
                _process.Exited += (s, e) => listening.TrySetResult(false);
                _process.Start();
                // Both streams are drained asynchronously so the child never blocks on a full
                // pipe, but only standard output is checked for the listening line.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                // Waits up to 30 s for the result. A false result or a timeout leads to a kill, a
                // check against the 60 s deadline, and another try after 500 ms.
                if (listening.Task.Wait(30000) && listening.Task.Result) return;
                Stop();
                // Once the deadline has passed, this assertion throws and ends the loop with a
                // failure.
                Assert.True(DateTime.UtcNow < deadline, "The desktop stand-in could not listen on 127.0.0.1:11010");
            }
        }

        public string Log => StandIns.Logs(Path.Combine(Folder, "logs"));

        private void Stop()
        {
            // Kills the whole process tree and waits up to 10 s. Any exception is swallowed so
            // that Dispose still goes on to delete the folder.
            try { _process.Kill(true); _process.WaitForExit(10000); } catch { }
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    [Collection("Port 11010")]
    public class DesktopClientTests
    {
        [Fact]
        public void The_plugin_relays_to_a_desktop_client_that_starts_listening_and_runs_in_process_again_when_it_stops()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                var logs = Path.Combine(host.ServiceData, "logs");
                // The desktop client starts once the plug-in has built its in-process services and
                // stops once the plug-in has switched to it (the plug-in checks every 15 s).
                var desktop = Task.Run(() =>
                {
                    // The client is only started after the logs folder appears; if it never
                    // appears within 30 s, the task returns false and the test fails.
                    if (!StandIns.WaitFor(() => Directory.Exists(logs), TimeSpan.FromSeconds(30))) return false;
                    using (new DesktopClient(server.Url))
                        return StandIns.WaitFor(() => StandIns.Logs(logs).Contains("running with the Desktop Client"), TimeSpan.FromSeconds(40));
                });
                // Play blocks until the host exits. The 45 s menu wait keeps the host running
                // while the background task starts the client and then disposes it.
                host.Play("menu\nwait 45\nquit\n", server.Url);
                Assert.True(desktop.Result, host.Output);
                // IndexOf gives -1 for a missing line, which makes the chained comparison fail.
                // All three lines must therefore be present, in the order in-process, relayed,
                // back in-process.
                int inProcess = host.Output.IndexOf("UseIPC: False, FirstRun: True");
                int toDesktop = host.Output.IndexOf("UseIPC: True, FirstRun: False");
                int back = host.Output.IndexOf("UseIPC: False, FirstRun: False");
                Assert.True(inProcess >= 0 && inProcess < toDesktop && toDesktop < back, host.Output);
            }
        }

        [Fact]
        public void A_switch_during_a_song_keeps_the_desktop_services_while_the_old_ones_wait_on_the_server()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                host.Play(LoginTests.LogInAndQuit, server.Url);
                var logs = Path.Combine(host.ServiceData, "logs");
                // The switch comes within 15 s of the client's start; the in-process services'
                // last workout update then waits on the server until it runs again.
                var desktop = Task.Run(() =>
                {
                    // The result of WaitFor is ignored, so the client still starts after 30 s even
                    // if the song label never appears.
                    StandIns.WaitFor(() => StandIns.Logs(logs).Contains("Set workout metadata to Believer - Hard"), TimeSpan.FromSeconds(30));
                    var client = new DesktopClient(server.Url);
                    // The server stays frozen for 25 s, which covers the plug-in's 15 s check, so
                    // the switch happens while the old services' request is still hanging.
                    server.Suspend(true);
                    Thread.Sleep(25000);
                    server.Suspend(false);
                    // The client is returned rather than disposed, so its log can still be read
                    // after the host has exited.
                    return client;
                });
                host.Play("menu\nwait 2\nsong Believer Hard\nswing 55\nmenu\nwait 5\nquit\n", server.Url);
                using (var client = desktop.Result)
                {
                    // The relayed line must appear and the fallback line must not. The client's
                    // own log must show the menu label sent after the song.
                    Assert.Contains("UseIPC: True, FirstRun: False", host.Output);
                    Assert.DoesNotContain("UseIPC: False, FirstRun: False", host.Output);
                    Assert.Contains("Set workout metadata to Main Menu", client.Log);
                }
            }
        }

        [Fact]
        public void An_email_login_and_the_scene_label_go_over_the_pipe_to_the_desktop_client()
        {
            // The client is created before the host, so the plug-in finds it listening on its very
            // first setup and reports FirstRun true with UseIPC true.
            using (var server = new StubServer())
            using (var desktop = new DesktopClient(server.Url))
            using (var host = new HostRun().Play("menu\nwait 2\nmenu-button\nwait 1\nclick login-button-click\n" + LoginTests.EmailLogin("password123") + "wait 1\nshow\nquit\n", server.Url))
            {
                Assert.Contains("UseIPC: True, FirstRun: True", host.Output);
                Assert.Contains("text \"Logged in\"", host.Output);
                Assert.Contains("User stub-user-1 just logged in", desktop.Log);
                Assert.Contains("Set workout metadata to Main Menu", desktop.Log);
            }
        }
    }
}
