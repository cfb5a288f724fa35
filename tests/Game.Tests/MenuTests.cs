/*
 * Runs the main menu against a local site server started by the tests, checking login, logout, the
 * links, saved settings, the upload of a game's result, and the samples scene. The static
 * constructor starts that server once on a free loopback port and publishes its address through
 * the SITE_URL environment variable before any test boots the player. Each test's constructor
 * resets the static login state and boots again, so no test inherits another's account, while the
 * server's data folder is shared by all tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DB.Login;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>The main menu with the site's stand-in running, and the sample scripts.</summary>
    public class MenuTests : Table
    {
        private static readonly string SiteUrl;
        /// <summary>
        /// A temporary folder holds the server's data, and the results test reads its games file
        /// from there.
        /// </summary>
        private static readonly string SiteData = Directory.CreateTempSubdirectory("site").FullName;

        static MenuTests()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the server
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            SiteUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            // The variable is set before the first boot because the game builds its site links
            // from it, as the link test shows.
            Environment.SetEnvironmentVariable("SITE_URL", SiteUrl);
            Site.SiteServer.Start(SiteUrl, SiteData);
        }

        public MenuTests()
        {
            // The account is static, as in the game; each test starts logged out, as a new run does.
            CheckLogin.IsLoggedIn = false;
            LoginController.User = null;
            PlayerHost.Boot();
        }

        private static string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

        private static void LogIn(string email = "anna@example.com", string password = "secret123")
        {
            Run("type Email " + email);
            Run("type Password " + password);
            Run("click Login");
        }

        /// <summary>
        /// The avatar counts as loaded once its texture name ends with the account's image file
        /// name.
        /// </summary>
        private static bool AvatarLoaded => Find("Avatar").GetComponent<RawImage>().texture.name.EndsWith("anna.png");

        [Fact]
        public void LoginShowsTheAccountAndTheNextStartEntersByItself()
        {
            // A saved id that the site refuses leaves the form able to log in, and the login saves its own id.
            PlayerPrefs.SetString("id", "99");
            // Booting with the saved id makes the menu try to enter with it; the half-second wait
            // lets that attempt fail before the form is used.
            PlayerHost.Boot();
            PlayerHost.RunFor(0.5);
            Assert.False(CheckLogin.IsLoggedIn);
            LogIn();

            Until(() => AvatarLoaded, 5, "the avatar");
            Assert.Equal("anna", Text("Username"));
            Assert.Equal("История игр", Text("Game History/Text"));
            Assert.Equal("Выйти", Text("Logout/Text"));
            // The login replaced the refused id with the account's own.
            Assert.Equal("1", PlayerPrefs.GetString("id"));

            CheckLogin.IsLoggedIn = false;
            LoginController.User = null;
            // Clearing the static login and booting again leaves only the saved id, so the account
            // has to come back through it.
            PlayerHost.Boot();
            Until(() => AvatarLoaded && Text("Username") == "anna", 5, "the login through the enter route");
        }

        [Fact]
        public void AnEmptyEmailOrAWrongPasswordShowsTheSitesErrors()
        {
            Run("click Login");
            // The errors come from the site's reply, so they are awaited rather than read straight
            // after the click.
            Until(() => Text("Email Error") == "Поле email обязательно для заполнения.", 5, "the empty email's error");
            Assert.Equal("Поле пароль обязательно для заполнения.", Text("Password Error"));

            LogIn(password: "wrong");
            Until(() => Text("Email Error") == "Неверный email или пароль.", 5, "the wrong password's error");
            Assert.False(CheckLogin.IsLoggedIn);
        }

        [Fact]
        public void LogoutBringsBackLoginAndRegisterAndForgetsTheId()
        {
            LogIn();
            Until(() => AvatarLoaded, 5, "the login");

            Run("click Logout");
            // A tenth of a second lets the menu redraw after logging out.
            PlayerHost.RunFor(0.1);

            Assert.Equal("Войти", Text("Login/Text"));
            Assert.Equal("Зарегистрироваться", Text("Register/Text"));
            // The avatar returns to the default texture and the saved id is deleted, so the next
            // start will not log in by itself.
            Assert.Equal("nonLogo", Find("Avatar").GetComponent<RawImage>().texture.name);
            Assert.False(PlayerPrefs.HasKey("id"));
        }

        [Fact]
        public void TheResultsOfAGameAgainstTheBotsReachTheSite()
        {
            LogIn();
            Until(() => AvatarLoaded, 5, "the login");
            StartTable();
            for (var i = 0; i < 4; i++) DrawAndWaitForTurn();
            ArrangeByDragging(ascending: true);

            Run("click Ready");

            // The server writes finished games to games.json in its data folder; the last entry is
            // this game.
            var games = Path.Combine(SiteData, "games.json");
            Until(() => File.Exists(games), 10, "the game's results at the site");
            var users = JsonNode.Parse(File.ReadAllText(games))!.AsArray().Last()!["users"]!.AsArray();
            // The logged-in account, id 1, is listed first, followed by four more entries; the
            // winner gets 30 and every other entry loses 25.
            Assert.Equal(new[] { 1, 3, 4, 5, 6 }, users.Select(u => u!["id"]!.GetValue<int>()));
            Assert.Equal(1, users[0]!["place"]!.GetValue<int>());
            Assert.Equal(30, users[0]!["grade"]!.GetValue<int>());
            Assert.All(users.Skip(1), u => Assert.Equal(-25, u!["grade"]!.GetValue<int>()));
        }

        [Fact]
        public void TheLinksOpenTheirUrlsAndTheProfileOnlyWhenLoggedIn()
        {
            Run("click Register");
            // Before login, Profile opens the register page again rather than a profile.
            Assert.Equal(SiteUrl + "/register", Application.LastOpenedUrl);
            Run("click Profile");
            Assert.Equal(SiteUrl + "/register", Application.LastOpenedUrl);

            LogIn();
            Until(() => AvatarLoaded, 5, "the login");
            Run("click Profile");
            // After login the profile link carries the account's name.
            Assert.Equal(SiteUrl + "/profile/anna", Application.LastOpenedUrl);
            Run("click Game History");
            Assert.Equal(SiteUrl + "/games", Application.LastOpenedUrl);
        }

        [Fact]
        public void TheVolumeAndTheResolutionApplyAndComeBackAtTheNextStart()
        {
            Run("set Volume 0.5");
            Run("set Resolution 2");
            // Resolution option 2 is 1280 by 720.
            Assert.Equal((1280, 720), (Screen.width, Screen.height));

            // Changing the screen before the reboot shows that the saved resolution, not a
            // leftover one, is applied at start.
            Screen.SetResolution(1920, 1080, true);
            PlayerHost.Boot();
            PlayerHost.RunFor(0.1);

            Assert.Equal(0.5f, Find("Volume").GetComponent<Slider>().value);
            Assert.Equal(2, Find("Resolution").GetComponent<Dropdown>().value);
            Assert.Equal((1280, 720), (Screen.width, Screen.height));
            Assert.True(Scenes.Mixer.GetFloat("Music", out var decibels));
            // A volume of 0.5 becomes about -6.02 dB on the mixer, that is 20·log10(0.5).
            Assert.Equal(-6.02f, decibels, 0.01f);
        }

        [Fact]
        public void TheVersionTheClickSoundTheSidebarAndTheMaskedPassword()
        {
            var sounds = 0;
            // Click sounds are counted from the audio log line the player writes for each one-shot
            // sound.
            Debug.Logged += (_, message) => sounds += message.StartsWith("[Audio] PlayOneShot DM-CGS-01") ? 1 : 0;
            PlayerHost.RunFor(0.1);
            Assert.Equal("1.0.0", Text("Version"));

            Run("click Sidebar Toggle");
            // One click gives exactly one sound.
            Assert.Equal(1, sounds);
            Assert.True(Find("Sidebar").GetComponent<Animator>().GetBool("IsActive"));
            Assert.True(Find("Avatar").GetComponent<Animator>().GetBool("IsActive"));
            Run("click Sidebar Toggle");
            Assert.False(Find("Sidebar").GetComponent<Animator>().GetBool("IsActive"));

            Run("type Password secret");
            // The password field shows one mask character per typed character: six for six.
            Assert.Contains("[input \"******\"]", Run("show Password"));
        }

        [Fact]
        public void TheSampleScriptsRunInTheSamplesScene()
        {
            Run("scene Samples");
            PlayerHost.RunFor(0.1);
            Run("click Button");
            // Without a selection the sample button prints an error.
            Assert.Equal("Error: Please make a selection", Text("Text"));
            Run("set \"Dropdown With Placeholder\" 1");
            Run("set Dropdown 2");
            Run("click Button");
            // The printed values are the two dropdowns' selections.
            Assert.Equal("Selected values:\n2 - 1", Text("Text"));

            var (mover, follower) = (Find("Mover").transform, Find("Card Follower").transform);
            var (moverX, followerY, spin) = (mover.position.x, follower.position.y, Find("Spin").transform.rotation);
            var logged = "";
            Debug.Logged += (_, message) => logged = message.StartsWith("Horizontal") ? message : logged;
            // Holding the right arrow for half a second drives the input axes that the sample
            // scripts read.
            Run("key RightArrow 0.5");
            PlayerHost.RunFor(0.2);

            Assert.True(mover.position.x > moverX);
            Assert.True(follower.position.y < followerY);
            Assert.NotEqual(spin.eulerAngles, Find("Spin").transform.rotation.eulerAngles);
            // A dot product above 0.99 means the observer faces the follower to within about 8
            // degrees.
            Assert.True(Vector3.Dot(Find("Observer").transform.forward, (follower.position - Find("Observer").transform.position).normalized) > 0.99f);
            Assert.Equal("Horizontal:1 Vertical0", logged);
        }
    }
}
