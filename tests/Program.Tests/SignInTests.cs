using System;
using System.IO;
using System.Linq;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Vuplex.WebView;
using Servers.SignIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The program's scenes against the in-process stand-ins: a data folder whose sign-in settings name them, the
    /// scenes registered as at the start, and the loggers the parts use.
    /// </summary>
    public abstract class SceneTest : EngineTest
    {
        protected SceneTest()
        {
            // Everything goes under DataFolder's Data subfolder, which becomes
            // Application.dataPath further down, so the settings file and resources are read from
            // here.
            var data = Path.Combine(DataFolder, "Data");
            // StreamingAssets has to exist before UseIssuer writes the settings file into it,
            // because File.WriteAllText does not create folders.
            Directory.CreateDirectory(Path.Combine(data, "StreamingAssets"));
            UseIssuer(data, StandIns.SignIn.Address);
            var resources = Path.Combine(data, "Resources");
            Directory.CreateDirectory(resources);
            // File.Copy is called without overwrite, so it throws if a file with the same name is
            // already in the target folder; the folder is expected to start empty.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data", "Resources")))
                File.Copy(file, Path.Combine(resources, Path.GetFileName(file)));
            Application.dataPath = data;
            Application.version = "1.0.0";
            Browser.UserName = Browser.Password = "alice";
            // The scenes are registered before any LoadFirstScene call, since the helpers load
            // scenes by path.
            SceneCatalog.RegisterAll();
            // DontDestroyOnLoad keeps the logger factory through the switch from the login scene
            // to the lobby.
            UnityEngine.Object.DontDestroyOnLoad(Make<LoggerFactoryControl>().gameObject);
        }

        /// <summary>Points the sign-in settings at the given sign-in service (and the stand-in API).</summary>
        protected static void UseIssuer(string data, string issuer) => File.WriteAllText(Path.Combine(data, "StreamingAssets", AuthSettings.FileName),
            $"{{\"issuer\":\"{issuer}\",\"clientId\":\"{StandIns.Client}\",\"apiUrl\":\"{StandIns.Api.Address}\",\"appUrl\":\"{StandIns.Api.Address}\"}}");

        /// <summary>
        /// Compared against paths such as "Scenes/Login", and against "world" for the lobby.
        /// </summary>
        protected static string ActiveScene => SceneManager.GetActiveScene().path;

        /// <summary>
        /// FindFirstObjectByType looks up the live instance at each call, so the value is current
        /// again after a Relaunch.
        /// </summary>
        protected static TokenManagerControl TokenManager => UnityEngine.Object.FindFirstObjectByType<TokenManagerControl>();

        protected static TokenStorageControl Tokens => UnityEngine.Object.FindFirstObjectByType<TokenStorageControl>();

        /// <summary>
        /// The console replies with text; callers check that it starts with "clicked" to confirm
        /// the button was actually pressed.
        /// </summary>
        protected static string Click(string path) => ConsoleInput.Execute("click " + path);

        protected static GameObject Find(string path) => ConsoleInput.Find(path);

        /// <summary>Starts the program at the login scene, accepting the licence when it asks.</summary>
        protected static void StartAtLogin()
        {
            Engine.LoadFirstScene("Scenes/Login");
            // Two frames give the login scene time to show the licence dialog if it is going to.
            Engine.Run(2);
            // Accept is clicked only when the EulaDialog panel is present.
            if (Find("EulaDialog/Panel") != null) Assert.StartsWith("clicked", Click("Accept"));
            // The wait ends either when the scene has already moved on, as with a resumed session,
            // or when Start becomes clickable, so callers must check which of the two happened.
            Engine.RunUntil(() => ActiveScene != "Scenes/Login" || Find("LoginMenu/Start")?.GetComponent<Button>().interactable == true, 2000);
        }

        /// <summary>Signs in at the login scene as the stand-in browser's user and waits for the lobby.</summary>
        protected static void SignIn(bool embedded = false)
        {
            StartAtLogin();
            // The toggle has to be set before Start is clicked so that the embedded web view is
            // used instead of the system browser.
            if (embedded) Find("LoginMenu/UseEmbeddedBrowser").GetComponent<Toggle>().isOn = true;
            Assert.StartsWith("clicked", Click("LoginMenu/Start"));
            Assert.True(Engine.RunUntil(() => ActiveScene == "world", 5000), "did not reach the lobby");
        }

        /// <summary>A new run of the program: the engine and its singletons start empty, the data folder stays.</summary>
        protected void Relaunch()
        {
            // Engine.Reset does not touch the static Singletons dictionary in
            // MonoBehaviourExtensions, so it is cleared through reflection and the next run starts
            // with no singletons registered.
            Engine.Reset();
            ((System.Collections.IDictionary)typeof(IF.Unity.Engine.Scripts.MonoBehaviourExtensions)
                .GetField("Singletons", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
            // The same setup as in the constructor, repeated for the reset engine; the data folder
            // is not rebuilt.
            SceneCatalog.RegisterAll();
            UnityEngine.Object.DontDestroyOnLoad(Make<LoggerFactoryControl>().gameObject);
        }

        /// <summary>
        /// Reads the sub claim without checking the signature; it is used only to tell whose token
        /// is stored.
        /// </summary>
        protected static string Subject(string token) => new JsonWebToken(token).Subject;
    }

    public class SignInTests : SceneTest
    {
        [Fact]
        public void SystemBrowserSignInGoesOnToTheLobbyWithTheUsersToken()
        {
            // Cleared first so that only the URLs opened by this sign-in are checked.
            Application.OpenedUrls.Clear();
            SignIn();
            Assert.Contains(Application.OpenedUrls, u => u.StartsWith(StandIns.SignIn.Address + "/authorize?"));
            Assert.Equal(StandIns.Alice, Subject(Tokens.AccessToken));
            Assert.True(Tokens.IsValid);
        }

        [Fact]
        public void EmbeddedBrowserSignInShowsTheWebViewInTheHostAndRemovesItAfter()
        {
            Application.OpenedUrls.Clear();
            StartAtLogin();
            Find("LoginMenu/UseEmbeddedBrowser").GetComponent<Toggle>().isOn = true;
            Click("LoginMenu/Start");
            Assert.True(Engine.RunUntil(() => UnityEngine.Object.FindFirstObjectByType<CanvasWebViewPrefab>() != null, 2000));
            var view = UnityEngine.Object.FindFirstObjectByType<CanvasWebViewPrefab>();
            Assert.Equal("Canvas/SignInBrowser/Panel/Host/EmbeddedSignInWebView", Engine.PathOf(view.gameObject));
            Assert.True(view.Native2DModeEnabled);
            Assert.True(Engine.RunUntil(() => ActiveScene == "world", 5000));
            // Unity's bool conversion on an object is false once the object is destroyed, so this
            // asserts that the web view was removed.
            Assert.False(view);
            // The embedded path must never send the user to an external authorize page.
            Assert.DoesNotContain(Application.OpenedUrls, u => u.Contains("/authorize?"));
            Assert.Equal(StandIns.Alice, Subject(Tokens.AccessToken));
        }

        [Fact]
        public void CancelledSignInReturnsTheLoginToItsStartState()
        {
            Browser.UserName = null; // nobody answers the sign-in page
            StartAtLogin();
            Click("LoginMenu/Start");
            // Five frames let the sign-in reach its waiting state before Cancel is clicked.
            Engine.Run(5);
            Assert.StartsWith("clicked", Click("LoginMenu/Cancel"));
            Assert.True(Engine.RunUntil(() => Find("LoginMenu/Start").GetComponent<Button>().interactable, 500));
            Assert.StartsWith("Did a web browser window open?", Find("LoginMenu/Status").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal("Scenes/Login", ActiveScene);
        }

        [Fact]
        public void RelaunchResumesTheSavedSessionWithoutAskingAndSignOutForgetsIt()
        {
            SignIn();
            // Token storage written by the first sign-in stays in the data folder across the
            // relaunch.
            Relaunch();
            Application.OpenedUrls.Clear();
            StartAtLogin();
            Assert.True(Engine.RunUntil(() => ActiveScene == "world", 3000), "the saved session was not resumed");
            // The session resumed without opening any sign-in URL.
            Assert.Empty(Application.OpenedUrls);
            Assert.Equal(StandIns.Alice, Subject(Tokens.AccessToken));

            // Sign-out from the lobby's menu erases the session and goes back to the login.
            Assert.True(Engine.RunUntil(() => Find("Lobby/Main") != null, 100));
            Click("Lobby/Main/Menu");
            // One frame lets the menu open before LogOut is clicked.
            Engine.Run(1);
            Assert.StartsWith("clicked", Click("MainMenu/Panel/LogOut"));
            Assert.True(Engine.RunUntil(() => ActiveScene == "Scenes/Login", 1000));
            Assert.True(TokenManager.SignedOut);
            Assert.False(Tokens.IsValid);
            Relaunch();
            StartAtLogin();
            // 200 frames pass with no scene change, because the sign-out left nothing to resume.
            Engine.Run(200);
            Assert.Equal("Scenes/Login", ActiveScene);
            Assert.True(Find("LoginMenu/Start").GetComponent<Button>().interactable);
        }

        /// <summary>A sign-in service whose access tokens live 30 s: always inside the renewal margins.</summary>
        private static readonly Lazy<SignInServer> ShortLived = new(() => SignInServer.StartAsync(new SignInOptions
        {
            AccessTokenLifetime = TimeSpan.FromSeconds(30)
        }).GetAwaiter().GetResult());

        [Fact]
        public void MonitorRenewsATokenCloseToExpiryFromTheSavedSessionWithoutTheBrowser()
        {
            // Rewrites the settings file in the data folder to name the 30 s service before SignIn
            // reads it.
            UseIssuer(Application.dataPath, ShortLived.Value.Address);
            SignIn();
            var first = Tokens.AccessToken;
            Application.OpenedUrls.Clear();
            Assert.True(Engine.RunUntil(() => Tokens.IsValid && Tokens.AccessToken != first, 3000), "not renewed");
            Assert.Equal(StandIns.Alice, Subject(Tokens.AccessToken));
            Assert.Empty(Application.OpenedUrls);
        }

        [Fact]
        public void MonitorRenewsATokenJustOutsideTheMarginWhenItEntersTheMargin()
        {
            UseIssuer(Application.dataPath, ShortLived.Value.Address);
            StartAtLogin();
            // With a 30 s token and a 28 s margin, the token enters the margin about 2 s after it
            // is issued, so the monitor has to renew it while already running.
            TokenManager.MaxRemainingTokenValiditySeconds = 28; // the 30 s token starts just outside the margin
            Assert.StartsWith("clicked", Click("LoginMenu/Start"));
            Assert.True(Engine.RunUntil(() => ActiveScene == "world", 5000), "did not reach the lobby");
            var first = Tokens.AccessToken;
            TokenManager.InvalidateTokenAcquireFailCount(); // no pause after the sign-in
            Assert.True(Engine.RunUntil(() => Tokens.IsValid && Tokens.AccessToken != first, 3000), "not renewed");
        }

        [Fact]
        public void UnattendedLaunchRenewsOnlySilentlyAndNeverOpensASignInPage()
        {
            // Only the argument list that contains "--unattended" counts as unattended; a scene
            // argument alone does not.
            Assert.True(new UnattendedLaunch(new[] { "Program", "--unattended" }).IsUnattended);
            Assert.False(new UnattendedLaunch(new[] { "--scene", "Scenes/Login" }).IsUnattended);

            StartAtLogin(); // no saved session
            var manager = TokenManager;
            manager.Unattended = true;
            // CloudDetails are built from the settings file, as the program would do.
            manager.CloudDetails = BrokerCloud.For(AuthSettings.Load());
            string failed = null;
            manager.OnTokenAcquireFailed.AddListener(m => failed = m);
            Application.OpenedUrls.Clear();
            // The monitor is started by hand; with no session and unattended set, it must report
            // the failure through OnTokenAcquireFailed instead of opening a page.
            manager.MonitorTokenValidity();
            Assert.True(Engine.RunUntil(() => failed != null, 2000));
            Assert.Empty(Application.OpenedUrls);
            Assert.False(Tokens.IsValid);
        }

        [Theory]
        [InlineData(1, 10)]
        [InlineData(3, 40)]
        [InlineData(6, 300)]
        public void RenewalBacksOffByDoublingUpToFiveMinutes(int failures, int seconds)
        {
            // Delays double from 10 s: failure 1 gives 10 s, failure 3 gives 40 s, and failure 6
            // would give 320 s but is capped at 300 s.
            var policy = new TokenRenewalPolicy();
            var decision = default(TokenRenewalDecision);
            // Each RecordFailure returns a decision, and only the last one is kept.
            for (var i = 0; i < failures; i++) decision = policy.RecordFailure(TokenFailureKind.Refused, DateTime.UtcNow);
            Assert.Equal(TimeSpan.FromSeconds(seconds), decision.Delay);
            // Suspension starts at the third failure and stays on after it, while JustSuspended is
            // true only on the third failure itself.
            Assert.Equal(failures >= 3, policy.IsSuspended);
            Assert.Equal(failures == 3, decision.JustSuspended);
        }

        [Fact]
        public void TransientFailuresInOneBurstCountOnceAndSuspensionSwitchesToSilentRenewal()
        {
            // With maxCountedFailures set to 2, the second counted failure suspends the policy.
            var policy = new TokenRenewalPolicy(maxCountedFailures: 2);
            var start = DateTime.UtcNow;
            Assert.True(policy.RecordFailure(TokenFailureKind.Transient, start).Counted);
            // A failure 14 minutes after the first falls in the same burst and is not counted.
            Assert.False(policy.RecordFailure(TokenFailureKind.Transient, start.AddMinutes(14)).Counted);
            Assert.False(policy.RenewSilently(unattended: false));
            // At 16 minutes a new burst starts, its failure is counted, and that second count
            // suspends the policy.
            Assert.True(policy.RecordFailure(TokenFailureKind.Transient, start.AddMinutes(16)).JustSuspended);
            // Once suspended, renewal goes silent even when someone is at the screen.
            Assert.True(policy.RenewSilently(unattended: false));
            policy.RecordSuccess(start.AddMinutes(17));
            Assert.False(policy.IsSuspended);
            // A success clears the suspension, but another attempt 10 s later is still refused.
            Assert.False(policy.CanAttempt(start.AddMinutes(17).AddSeconds(10)));
        }

        [Fact]
        public void SuspendedSignInOpensTheRefreshFailedDialogWhoseRetrySignsInAgain()
        {
            Engine.LoadFirstScene("Scenes/Lobby"); // no session: the sign-in page is the only way
            var manager = TokenManager;
            manager.CloudDetails = BrokerCloud.For(AuthSettings.Load());
            // A single failure is enough to suspend, and the one-second interactive timeout makes
            // the unanswered page fail quickly.
            manager.MaxTokenAcquireFailCount = 1;
            manager.InteractiveAuthTimeoutSeconds = 1;
            Browser.UserName = null; // the sign-in page goes unanswered
            Engine.Run(2);
            manager.Authenticate();
            Assert.True(Engine.RunUntil(() => Find("TokenRefreshFailed/Panel") != null, 3000), "no refresh-failed dialog");

            // Switching to "bob" and a long timeout lets the retry succeed, and the Bob subject
            // shows that a new sign-in took place.
            Browser.UserName = Browser.Password = "bob";
            manager.InteractiveAuthTimeoutSeconds = 60;
            Assert.StartsWith("clicked", Click("TokenRefreshFailed/Panel/Retry"));
            Assert.True(Engine.RunUntil(() => Tokens.IsValid, 3000));
            Assert.Equal(StandIns.Bob, Subject(Tokens.AccessToken));
            Assert.Null(Find("TokenRefreshFailed/Panel"));
        }
    }
}
