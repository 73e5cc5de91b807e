// Jobs of the sign-in: UserManager answers the login panel's calls (the user state's
// callback handler) against the stand-in identity server, in the start's scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using LoginState = Synergy.SynergyAppState.SynergyUserState.LoginState;
using LoginError = Synergy.SynergyAppState.SynergyUserState.LoginError;

namespace App.Tests
{
    public class SignInTests : SceneTestBase
    {
        /// <summary>
        /// Resolves the backend's BackendState from its service container on each access, so
        /// assertions read what the backend recorded, such as recovery mails and which users still
        /// exist.
        /// </summary>
        BackendState Server => Backend.Services.GetRequiredService<BackendState>();
        /// <summary>
        /// The user state's callback handler; the tests call it where a user would press the login
        /// panel's buttons.
        /// </summary>
        static SynergyUserState.ICallbackHandler Panel => UserState.CallbackHandler;

        /// <summary>
        /// Passes only if the login state equals the given state at one of RunUntil's checks within
        /// its limit of 900, and otherwise fails with "no &lt;state&gt;". A state that is entered
        /// and left between checks is missed, so Restart records states through a subscription
        /// instead.
        /// </summary>
        static void WaitFor(LoginState state) => Assert.True(Engine.RunUntil(() => UserState.UserLoginState.Value == state, 900), "no " + state);

        // At the login panel: started without a user typed in.
        void StartAtPanel()
        {
            Start(null, null);
            WaitFor(LoginState.LoggedOutWithoutRefreshToken);
        }

        /// <summary>
        /// Credentials of the account the backend knows, as the forgot-password test shows.
        /// StayLoggedIn decides whether the next Restart can sign in without the panel.
        /// </summary>
        static SynergyUserState.UsernamePasswordLoginInfo Ben(bool stay) =>
            new SynergyUserState.UsernamePasswordLoginInfo { Username = "ben@example.test", Password = "ben-test", StayLoggedIn = stay };

        // The program closes and starts again on the same device (Application.Quit would mark the
        // process as quitting); the states the login passes are returned.
        List<LoginState> Restart()
        {
            // Resetting the engine and unpublishing every holder drops all in-memory state. The
            // paths then point back at the same TempDir folders, so whatever the last run wrote to
            // PersistentData is read again, as on a real second start.
            Engine.Reset();
            UnPublishAll();
            Engine.SetPaths(Path.Combine(TempDir, "Data"), Path.Combine(TempDir, "PersistentData"), Path.Combine(TempDir, "StreamingAssets"), Path.Combine(TempDir, "Cache"));
            Start(null, null);
            var seen = new List<LoginState>();
            // A subscription records every value the login state takes, in order, so tests can
            // check short-lived states that a final-value check would miss.
            SynergyStateManager.Subscribe(this, () => seen.Add(UserState.UserLoginState.Value), UserState.UserLoginState);
            // Stops at either outcome: HasAppSettings (signed in without the panel) or
            // LoggedOutWithoutRefreshToken (panel shown). The result is not asserted here; callers
            // check the returned list.
            Engine.RunUntil(() => seen.Contains(LoginState.HasAppSettings) || seen.Contains(LoginState.LoggedOutWithoutRefreshToken), 900);
            // Without this the closure would keep appending to the returned list after Restart
            // returns.
            SynergyStateManager.ClearAllSubscriptions(this);
            return seen;
        }

        [Fact]
        public void Forgot_password_mails_a_known_address_and_refuses_an_unknown_one()
        {
            StartAtPanel();
            Panel.UserForgotPassword("ben@example.test");
            WaitFor(LoginState.RecoveryMailSent);
            // Single also asserts that exactly one mail was recorded.
            Assert.Equal("ben@example.test", Server.RecoveryMails.Single());

            Panel.UserForgotPassword("nobody@example.test");
            WaitFor(LoginState.BadRecoveryMail);
            Assert.Equal(LoginError.BadEmailForRecovery, UserState.LatestLoginError.Value);
            // The count stays at one, so no mail was recorded for the unknown address.
            Assert.Single(Server.RecoveryMails);
        }

        [Fact]
        public void A_deleted_account_is_logged_out_and_its_sign_in_refused()
        {
            Start("ben@example.test", "ben-test");
            WaitFor(LoginState.HasAppSettings);
            // The task is not awaited; the engine frames that RunUntil drives let it complete.
            Task deleted = Panel.UserDelete();
            // The login panel types the user in again.
            Assert.True(Engine.RunUntil(() => UserState.LatestLoginError.Value == LoginError.WrongUsernameOrPassword, 900));
            Assert.True(deleted.IsCompletedSuccessfully);
            Assert.Equal(LoginState.LoggedOutWithoutRefreshToken, UserState.UserLoginState.Value);
            Assert.Null(Server.FindUser("ben@example.test"));
        }

        [Fact]
        public void A_user_who_stays_logged_in_is_signed_in_at_the_next_start_without_the_panel()
        {
            StartAtPanel();
            Panel.IdentityServerLogin(Ben(stay: true));
            WaitFor(LoginState.HasAppSettings);

            var seen = Restart();
            // SkipWhile drops the states before HasRefreshToken, and Take(2) keeps it and its
            // successor. For seen = [A, HasRefreshToken, AutoLoginUserInProgress, HasAppSettings]
            // this gives [HasRefreshToken, AutoLoginUserInProgress]. If HasRefreshToken never
            // occurs, the sequence is empty and the assertion fails.
            Assert.Equal(new[] { LoginState.HasRefreshToken, LoginState.AutoLoginUserInProgress }, seen.SkipWhile(s => s != LoginState.HasRefreshToken).Take(2));
            Assert.Equal(LoginState.HasAppSettings, seen.Last());
            Assert.Equal("ben@example.test", UserState.UserLoginName.Value);
            // The automatic sign-in must work without the password text being stored in the saved
            // preferences file.
            Assert.DoesNotContain("ben-test", File.ReadAllText(Path.Combine(TempDir, "PersistentData", "PlayerPrefs.json")));
            Assert.Empty(Errors);
        }

        [Fact]
        public void A_user_who_did_not_choose_to_stay_gets_the_login_panel_at_the_next_start()
        {
            StartAtPanel();
            Panel.IdentityServerLogin(Ben(stay: false));
            WaitFor(LoginState.HasAppSettings);

            var seen = Restart();
            Assert.Equal(LoginState.LoggedOutWithoutRefreshToken, seen.Last());
            Assert.DoesNotContain(LoginState.HasRefreshToken, seen);
        }

        [Fact]
        public void An_entra_id_code_signs_the_user_in_once()
        {
            StartAtPanel();
            // The Entra ID sign-in page (a browser, not in the sources) gives the app a code for its
            // verifier's challenge.
            const string verifier = "verifier-of-this-login-0123456789-0123456789";
            // The challenge is the SHA-256 hash of the verifier's ASCII bytes in base64url form:
            // '=' padding is trimmed, '+' becomes '-' and '/' becomes '_'.
            string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var page = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "ben@example.test", ["password"] = "ben-test", ["code_challenge"] = challenge });
            // Posts the form to the backend's /auth/authorize endpoint and reads "code" from the
            // JSON reply. The call runs on the thread pool and .Result blocks the test until the
            // reply is read.
            string code = (string)JObject.Parse(Task.Run(async () => await (await new HttpClient().PostAsync(BackendUrl + "/auth/authorize", page)).Content.ReadAsStringAsync()).Result)["code"];
            // Pairs the code with the plain verifier whose hash was sent as the challenge.
            var login = new SynergyUserState.EntraIdLoginInfo { Username = "ben@example.test", Code = code, Verifier = verifier };

            Panel.EntraIdLogin(login);
            WaitFor(LoginState.HasAppSettings);
            // UserName is the display name, distinct from the login name the user typed.
            Assert.Equal("Ben Viewer", UserState.UserName.Value);

            Panel.UserLogout();
            Panel.EntraIdLogin(login);
            // Using the same code a second time after logging out is refused with TokenExpired,
            // and the user is left at the panel.
            Assert.True(Engine.RunUntil(() => UserState.LatestLoginError.Value == LoginError.TokenExpired, 900));
            Assert.Equal(LoginState.LoggedOutWithoutRefreshToken, UserState.UserLoginState.Value);
        }
    }
}
