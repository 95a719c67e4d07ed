/*
 * xUnit tests of the login window and the home window's account features, each starting from
 * Harness.Reset. They drive the real forms held in Program.loginForm, Program.homeForm and
 * Program.updateForm, and reach private controls and handlers by name through Harness. They judge
 * results by shown messages, label texts, the browser log and AppConstant values. Each
 * AccountServer built with AccountServer.Accounts answers only inside its using block.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlwaysHome.Tests
{
    public class LoginTests
    {
        public LoginTests()
        {
            Harness.Reset();
        }

        /// <summary>
        /// Reads the private lblPlan on the UI thread, so the refresh test can poll it from the
        /// test thread.
        /// </summary>
        static string PlanLabel()
        {
            return Harness.OnUi(() => Harness.GetPrivate<Label>(Program.homeForm, "lblPlan").Text);
        }

        [Fact]
        public void LoginWithAnAccountOpensTheHomeWindowWithThePlanAndStoresTheSession()
        {
            using (new AccountServer(AccountServer.Accounts("plan@example.com", -10, 30)))
            {
                Harness.LogIn("plan@example.com", "secret");
                // The joined messages are the failure text, so a failed login reports what the
                // client showed.
                Assert.True(Program.loginForm.getIsLogin(), string.Join("|", Harness.Messages()));
                Assert.True(Harness.OnUi(() => Program.homeForm.Visible && !Program.loginForm.Visible));
                Assert.Equal("Plan balance: 30 days", PlanLabel());
                Assert.StartsWith("End: ", Harness.OnUi(() => Harness.GetPrivate<Label>(Program.homeForm, "lblEnd").Text));

                // A restart reads the session back from user.dat and opens the home window at once.
                string cookie = AppConstant.COOKIE;
                // Clearing both values before building a new FormLogin proves that the constructor
                // loads them again; the form is disposed at once because only its loading is under
                // test.
                AppConstant.COOKIE = "";
                AppConstant.password = "";
                Harness.OnUi(() => new FormLogin().Dispose());
                Assert.Equal(cookie, AppConstant.COOKIE);
                // The helper's start line needs the password after such a restart too.
                Assert.Equal("secret", AppConstant.password);
            }
        }

        [Fact]
        public void LoginMessagesForBadEmailEmptyPasswordWrongPasswordAndNoService()
        {
            // Three attempts with no server: a bad email and an empty password each get their own
            // message, and a well-formed pair finds no service.
            Harness.LogIn("not-an-email", "secret");
            Harness.LogIn("someone@example.com", "");
            Harness.LogIn("someone@example.com", "secret");
            // A server whose certificate the client does not trust is no service either.
            using (new AccountServer(AccountServer.Accounts("someone@example.com"), false))
            {
                Harness.LogIn("someone@example.com", "secret");
            }
            using (new AccountServer(AccountServer.Accounts("someone@example.com")))
            {
                Harness.LogIn("someone@example.com", "wrong");
            }
            // Waiting for the last message first makes sure all five have arrived before the whole
            // list is compared in order.
            Assert.True(Harness.WaitForMessage("Email or Password incorrect"));
            Assert.Equal(new[]
            {
                "Incorrect email address, please double check.",
                "Please input your password.",
                "Can not connect to service. Please check your network and try again. If this problem persist, please contact support@talvalin.example",
                "Can not connect to service. Please check your network and try again. If this problem persist, please contact support@talvalin.example",
                "Email or Password incorrect",
            }, Harness.Messages());
            // Not one of the five attempts may leave the client logged in.
            Assert.False(Program.loginForm.getIsLogin());
        }

        [Fact]
        public void LogoutEndsTheSessionAndRememberedCredentialsAreFilledInAgain()
        {
            using (new AccountServer(AccountServer.Accounts("remember@example.com", -1, 10)))
            {
                // Ticked before login so that the credentials are stored, and unticked at the end
                // so that later tests start without them.
                Harness.OnUi(() => Harness.GetPrivate<CheckBox>(Program.loginForm, "checkBoxSavePassword").Checked = true);
                Harness.LogIn("remember@example.com", "secret");
                Assert.True(Program.loginForm.getIsLogin());

                // PerformClick on the private logout item runs the same handler as a user's click.
                Harness.OnUi(() => Harness.GetPrivate<ToolStripMenuItem>(Program.loginForm, "logoutToolStripMenuItem").PerformClick());
                Assert.False(Program.loginForm.getIsLogin());
                Assert.True(Harness.OnUi(() => Program.loginForm.Visible && !Program.homeForm.Visible));
                // The server no longer knows the session.
                Assert.Equal("Forbidden", UserHttpManager.getInstance().getCustomerInfo().Result);

                // A fresh FormLogin, not Program.loginForm, shows that the fields are filled from
                // stored data when the window is created.
                FormLogin restarted = Harness.OnUi(() => new FormLogin());
                Assert.Equal("remember@example.com", Harness.OnUi(() => Harness.GetPrivate<TextBox>(restarted, "textBoxAccount").Text));
                Assert.Equal("secret", Harness.OnUi(() => Harness.GetPrivate<TextBox>(restarted, "textBoxPassword").Text));
                Harness.OnUi(() => restarted.Dispose());
                Harness.OnUi(() => Harness.GetPrivate<CheckBox>(Program.loginForm, "checkBoxSavePassword").Checked = false);
            }
        }

        [Fact]
        public void CheckUpdateShowsBothVersionsAndAnOldVersionMustUpdateBeforeLogin()
        {
            using (new AccountServer(AccountServer.Accounts("update@example.com", minVersion: "9.0.0.0")))
            {
                Harness.OnUi(() => Harness.GetPrivate<ToolStripMenuItem>(Program.loginForm, "checkUpdateToolStripMenuItem").PerformClick());
                Assert.True(Harness.OnUi(() => Program.updateForm.Visible));
                Assert.Equal("Current version: 1.0.0.0", Harness.OnUi(() => Harness.GetPrivate<Label>(Program.updateForm, "lblCurrentVersion").Text));
                Assert.Equal("Latest version: 2.0.0.0", Harness.OnUi(() => Harness.GetPrivate<Label>(Program.updateForm, "lblLatestVersion").Text));
                // A Close call on the modeless update form is a user close, which OnFormClosing
                // turns into a hide, so the form is neither visible nor disposed.
                Harness.OnUi(() => Program.updateForm.Close());
                Assert.False(Harness.OnUi(() => Program.updateForm.Visible || Program.updateForm.IsDisposed));

                Harness.LogIn("update@example.com", "secret");
                // The forced update form is recorded as a message with the "FormUpdate: " prefix,
                // and the login does not complete.
                Assert.Contains(Harness.Messages(), m => m.StartsWith("FormUpdate: "));
                Assert.False(Program.loginForm.getIsLogin());
            }
        }

        [Fact]
        public void ReferralCodeBuyPlanAndPlanLabelsFollowCustomerInfoAndRefreshEverySixSeconds()
        {
            using (new AccountServer(AccountServer.Accounts("share@example.com", -1, 10)))
            {
                Harness.LogIn("share@example.com", "secret");
                Assert.NotNull(Program.homeForm.getCustomerInfo().Result);
                // Calls the private link handlers directly; each dialog they open is recorded in
                // Messages with its form name as prefix and its text.
                Harness.CallPrivate(Program.homeForm, "lblShare_LinkClicked", null, null);
                Assert.Contains(Harness.Messages(), m => m.StartsWith("FormReferral: ") && m.Contains("REF-share"));
                Harness.CallPrivate(Program.homeForm, "lblPurchase_LinkClicked", null, null);
                Assert.Contains(Harness.Messages(), m => m.StartsWith("FormBuyPlan: ") && m.Contains("Open the purchase page"));

                // Expects a balance of 40.5 days to show as 41 days; the 8000 ms wait covers one
                // six-second refresh.
                AppConstant.expireTime = DateTime.Now.AddDays(40.5);
                Assert.True(Harness.WaitFor(() => PlanLabel() == "Plan balance: 41 days", 8000));
            }
        }

        [Fact]
        public void SignUpAndResetPasswordLinksOpenTheirPagesInTheBrowser()
        {
            // Called first to clear earlier URLs, so the final comparison sees only these two.
            Harness.TakeBrowsedUrls();
            Harness.CallPrivate(Program.loginForm, "lblSignup_LinkClicked", null, null);
            // Each link starts its own browser; one at a time keeps their order in the log.
            Assert.True(Harness.WaitFor(() => File.Exists(Harness.BrowserLog) && File.ReadAllLines(Harness.BrowserLog).Length == 1));
            Harness.CallPrivate(Program.loginForm, "lblResetPassword_LinkClicked", null, null);
            Assert.True(Harness.WaitFor(() => File.Exists(Harness.BrowserLog) && File.ReadAllLines(Harness.BrowserLog).Length == 2));
            // Both pages must appear in click order, sign-up first and password reset second.
            Assert.Equal(new[] { "https://www.talvalin.example/website/register/", "https://www.talvalin.example/website/password-reset/" }, Harness.TakeBrowsedUrls());
        }
    }
}
