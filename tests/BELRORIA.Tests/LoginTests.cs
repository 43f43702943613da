/*
 * Drives the login dialog of the settings screen in the game host against the stub server,
 * scripting clicks, typing and waits. Each test then checks three sources: the texts each "show"
 * printed, the account ids the service log reports as logged in, and the settings.json the
 * services saved. OpenLogin opens the dialog, and EmailLogin types the seeded credentials.
 * LogInAndQuit joins them and is reused by other classes to leave a signed-in data folder behind.
 * Several tests play twice in one folder, so the second run starts from what the first saved. Stub
 * endpoints for token expiry or going offline change the server before or between plays.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELRORIA.Tests
{
    /// <summary>
    /// The login flows through the settings screen, played by HostRun against the server stand-in.
    /// </summary>
    [Collection("Port 11010")]
    public class LoginTests
    {
        /// <summary>Opens the settings screen and its login dialog.</summary>
        internal const string OpenLogin = "menu\nwait 2\nmenu-button\nclick login-button-click\n";

        /// <summary>
        /// Each click first hides every modal and then shows the next one. The closing "wait 4"
        /// gives the login request time to finish before the script goes on.
        /// </summary>
        internal static string EmailLogin(string password) =>
            "click hide-all-modals,show-email-login\nclick hide-all-modals,show-email-keyboard\ntype test@belroria.example\n" +
            "click hide-all-modals,show-password-keyboard\ntype " + password + "\nclick email-login-click\nwait 4\n";

        /// <summary>The seeded account logs in by e-mail; then the game quits.</summary>
        internal static readonly string LogInAndQuit = OpenLogin + EmailLogin("password123") + "quit\n";

        /// <summary>The accounts that became the current user, in order.</summary>
        private static string[] Logins(HostRun host) =>
            Regex.Matches(host.ServiceLog, @"User (\S+) logged in with UserAuth!").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// The services save this file under settings in the data folder; ReadAllText throws if a
        /// run never saved it.
        /// </summary>
        private static JObject Settings(HostRun host) =>
            JObject.Parse(File.ReadAllText(Path.Combine(host.ServiceData, "settings", "settings.json")));

        [Fact]
        public void A_stored_account_logs_in_at_start_with_a_refreshed_token()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // After the first play the seeded account appears once. The log folder survives
                // between plays, and Logins reads all its files, so the second start adds a second
                // entry.
                host.Play(LogInAndQuit, server.Url);
                Assert.Equal(new[] { "stub-user-1" }, Logins(host));
                // Expiring the server's tokens between plays means the second start must refresh
                // the stored token before its API calls succeed.
                server.Post("/stub/tokens/expire");

                // This script never opens a login dialog, so the "Logged in" text can only come
                // from the stored account.
                host.Play("menu\nwait 4\nmenu-button\nshow\nquit\n", server.Url);
                Assert.Contains("text \"Logged in\"", host.Output);
                Assert.Equal(new[] { "stub-user-1", "stub-user-1" }, Logins(host));
                // The refreshed token is the one used: no API call is refused and retried.
                Assert.DoesNotContain("retried after refreshing the auth token", host.ServiceLog);
            }
        }

        [Fact]
        public void Email_login_shows_a_wrong_password_then_logs_in()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                host.Play(OpenLogin + EmailLogin("wrongpass") + "show\nclick hide-all-modals,show-login\n" +
                          "click hide-all-modals,show-email-login\nclick hide-all-modals,show-password-keyboard\n" +
                          "type password123\nclick email-login-click\nwait 4\nshow\nquit\n", server.Url);
                // error must be above 0, which also rejects a missing text (-1). The search for
                // "Logged in" starts at the error's position, so success must be shown after the
                // wrong password.
                int error = host.Output.IndexOf("text \"INVALID_PASSWORD\"");
                Assert.True(error > 0 && host.Output.IndexOf("text \"Logged in\"", error) > error, host.Output);
                // The wrong password adds no entry; only the second attempt becomes the current
                // user.
                Assert.Equal(new[] { "stub-user-1" }, Logins(host));
                // The saved settings hold the same account as current.
                Assert.Equal("stub-user-1", (string)Settings(host)["userAuth"]["LocalId"]);
            }
        }

        [Fact]
        public void Password_reset_sends_the_email()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                host.Play(OpenLogin + "click hide-all-modals,show-email-login\nclick hide-all-modals,show-email-keyboard\n" +
                          "type test@belroria.example\nclick reset-password-click\nwait 2\nshow\nquit\n", server.Url);
                // The dialog confirms the reset, and the server must have recorded exactly one
                // e-mail, of type PASSWORD_RESET, to the typed address.
                Assert.Contains("button \"Check BELRORIA Email!\"", host.Output);
                var email = JArray.Parse(server.Get("/stub/emails")).Single();
                Assert.Equal("test@belroria.example", (string)email["to"]);
                Assert.Equal("PASSWORD_RESET", (string)email["requestType"]);
            }
        }

        [Fact]
        public void Google_sign_in_goes_through_the_browser_and_the_loopback_listener()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                host.Play(OpenLogin + "click google-login-click\nwait 4\nshow\nquit\n", server.Url);
                // The host prints a "[browser]" line for each address the plug-in opens. The
                // authorization address must be built from the URL passed with --server.
                Assert.Contains("[browser] " + server.Url + "/o/oauth2/v2/auth?", host.Output);
                Assert.Contains("text \"Logged in!\"", host.Output);
                Assert.Equal(new[] { "stub-google-user" }, Logins(host));
            }
        }

        [Fact]
        public void Shortcode_login_is_confirmed_at_the_login_address_the_plugin_opens()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                host.Play(OpenLogin + "click shortcode-login-click\nwait 6\nshow\nquit\n", server.Url);
                // Matches the escaped server URL, then /login with switch=1 and a code of word
                // characters, then "-> 200" for the status the page answered with.
                Assert.Matches(@"\[browser\] " + Regex.Escape(server.Url) + @"/login\?switch=1&code=\w+ -> 200", host.Output);
                Assert.Contains("text \"Logged in!\"", host.Output);
                Assert.Equal(new[] { "stub-user-1" }, Logins(host));
            }
        }

        [Fact]
        public void A_second_account_stays_current_and_the_player_can_switch_to_the_other()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // Google first, then the short code (the seeded e-mail account) as a second account.
                host.Play(OpenLogin + "click google-login-click\nwait 4\nclick OK\nclick login-button-click\n" +
                          "click toggle-switch-users-view\nclick shortcode-login-click\nwait 6\nquit\n", server.Url);
                // Both sign-ins are logged in order, and the short-code account stays the current
                // one.
                Assert.Equal(new[] { "stub-google-user", "stub-user-1" }, Logins(host));
                var auth = Settings(host)["userAuth"];
                Assert.Equal("stub-user-1", (string)auth["LocalId"]);
                // The current account's display name is not the one shown for the Google account.
                Assert.NotEqual("Google User", (string)auth["DisplayName"]);

                // A restart in the same folder, then the Google account is selected in the user
                // list and switched to.
                host.Play("menu\nwait 3\nmenu-button\nclick login-button-click\nselect user-list Google User\nshow\n" +
                          "click switch-user-click\nwait 4\nquit\n", server.Url);
                Assert.Contains("button \"Switch\" on-click=switch-user-click", host.Output);
                // The second start logs the stored stub-user-1 in again before the switch.
                // Together with the first play's two entries in the same logs, that gives four
                // entries.
                Assert.Equal(new[] { "stub-google-user", "stub-user-1", "stub-user-1", "stub-google-user" }, Logins(host));
                var settings = Settings(host);
                Assert.Equal("stub-google-user", (string)settings["userAuth"]["LocalId"]);
                // Switching keeps both accounts stored.
                Assert.Equal(2, ((JArray)settings["userAccounts"]).Count);
            }
        }

        [Fact]
        public void Logging_out_forgets_the_account()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // Here switch-user-click is pressed with the signed-in account itself selected,
                // and the test expects that to log out.
                host.Play(OpenLogin + EmailLogin("password123") + "select user-list Test User\nclick switch-user-click\nwait 3\nshow\nquit\n", server.Url);
                Assert.Contains("User logged out.", host.ServiceLog);
                // Only the output after the last "> show" is searched, so the Login button must be
                // the final state, not one printed before logging in. Substring throws if "> show"
                // never appears.
                Assert.Contains("button \"Login\" on-click=login-button-click", host.Output.Substring(host.Output.LastIndexOf("> show")));
                var settings = Settings(host);
                Assert.Null(settings["userAuth"]);
                // Both the current account and the stored list are cleared.
                Assert.Empty((JArray)settings["userAccounts"]);
            }
        }

        [Fact]
        public void Cancelling_google_login_in_the_settings_screen_stops_the_listener()
        {
            // No server answers, so the browser never comes back and the dialog waits for Cancel.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 and stopping right away gives a free loopback port, so --server
            // points at an address where nothing listens.
            string nowhere = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var host = new HostRun())
            {
                // After 1 s the Google dialog is hidden, and "wait 3" gives the aborted listener
                // time to log before "show".
                host.Play(OpenLogin + "click google-login-click\nwait 1\nclick hide-google-login\nwait 3\nshow\nquit\n", nowhere);
                Assert.Contains("Listener aborted!", host.ServiceLog);
                Assert.Contains("text \"LOGIN_ABORTED_ERROR\"", host.Output);
                Assert.Empty(Logins(host));
            }
        }

        [Fact]
        public void Cancelling_shortcode_login_in_the_settings_screen_stops_polling()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // Polling is cancelled half a second after it starts, before any code could be
                // confirmed.
                host.Play(OpenLogin + "click shortcode-login-click\nwait 0.5\nclick hide-shortcode-login\nwait 4\nshow\nquit\n", server.Url);
                Assert.Contains("Cancelling Shortcode login task!", host.Output);
                Assert.Contains("text \"Login failed\"", host.Output);
                Assert.Empty(Logins(host));
            }
        }

        [Fact]
        public void A_shortcode_login_error_is_shown()
        {
            using (var server = new StubServer())
            using (var host = new HostRun())
            {
                // Taking the server offline before the play makes the short-code request fail, and
                // its SERVICE_UNAVAILABLE error must reach the screen.
                server.Post("/stub/offline");
                host.Play(OpenLogin + "click shortcode-login-click\nwait 3\nshow\nquit\n", server.Url);
                Assert.Contains("text \"Login failed\"", host.Output);
                Assert.Contains("SERVICE_UNAVAILABLE", host.Output);
            }
        }
    }
}
