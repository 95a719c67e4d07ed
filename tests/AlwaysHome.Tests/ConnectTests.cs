/*
 * xUnit tests that log in against an AccountServer set up for each test, click the home window's
 * connect panel, and then check the shown message, the browsed URLs or whether the tunnel runs.
 * The constructor calls Harness.Reset so that each test starts alike. Where a test needs a server,
 * it lives inside a using block and is disposed when that block ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace AlwaysHome.Tests
{
    /// <summary>What a click on the connect button checks before a tunnel is started.</summary>
    public class ConnectTests
    {
        public ConnectTests()
        {
            Harness.Reset();
        }

        /// <summary>
        /// Every test goes through this helper, which clicks the home form's panel1 control.
        /// </summary>
        static void ClickConnect()
        {
            Harness.Click(Program.homeForm, "panel1");
        }

        [Fact]
        public void ShippedAccountsEndAtThePlanCheckAndTheButtonAnswersAgain()
        {
            // Reads the account list from stubs/server/accounts.json under Harness.Top instead of
            // building it with AccountServer.Accounts.
            using (new AccountServer(File.ReadAllText(Path.Combine(Harness.Top, "stubs", "server", "accounts.json"))))
            {
                Harness.LogIn("noplan@example.com", "secret1");
                ClickConnect();
                Assert.True(Harness.WaitForMessage("There is no subscription plan. Please purchase a plan or try the free trial plan to continue."));
                // Forgetting the messages means the second wait can only match what the second
                // click produced, which shows that the button responds again.
                Harness.ForgetMessages();
                ClickConnect();
                Assert.True(Harness.WaitForMessage("There is no subscription plan."));

                // Reset between the two accounts, so the expired-plan login starts from the same
                // state as the first one.
                Harness.Reset();
                Harness.LogIn("expired@example.com", "secret2");
                ClickConnect();
                Assert.True(Harness.WaitForMessage("Your subscription plan has expired.Please purchase a plan to continue."));
                // An expired plan must stop the click before any tunnel starts.
                Assert.False(Program.homeForm.IsIVNRunning);
            }
        }

        [Fact]
        public void PreflightInstallsAMissingAdapterThenGoesOnToThePlanCheck()
        {
            // Deletes the TAP-WinAdapter link with the ip tool, so no device interface exists
            // before the click and the click is expected to create one.
            Process.Start("ip", "link delete TAP-WinAdapter").WaitForExit();
            Assert.Null(Utils.GetDeviceIface());
            using (new AccountServer(AccountServer.Accounts("preflight@example.com")))
            {
                Harness.LogIn("preflight@example.com", "secret");
                ClickConnect();
                Assert.NotNull(Utils.GetDeviceIface());
                // After installing the adapter the click still reaches the plan check, and this
                // account ends there with the no-plan message.
                Assert.True(Harness.WaitForMessage("There is no subscription plan."));
            }
        }

        [Fact]
        public void WithoutTheVisualCppRuntimeTheClickAsksToInstallIt()
        {
            using (new AccountServer(AccountServer.Accounts("vc@example.com", -1, 10)))
            {
                Harness.LogIn("vc@example.com", "secret");
                // Lists only the x86 Visual C++ 2015 runtime in ALWAYSHOME_MSI_PRODUCTS; the
                // assertions below expect the x64 download page and message.
                Environment.SetEnvironmentVariable("ALWAYSHOME_MSI_PRODUCTS", "Microsoft Visual C++ 2015 x86 Minimum Runtime - 14.0.24215");
                // Called once and the result discarded, so that the later comparison sees only
                // URLs from this click.
                Harness.TakeBrowsedUrls();
                try
                {
                    ClickConnect();
                }
                finally
                {
                    // Cleared in finally so that a failing click never leaves the variable set for
                    // later tests.
                    Environment.SetEnvironmentVariable("ALWAYSHOME_MSI_PRODUCTS", null);
                }
                // The browser log appears only once the separately started browser has recorded
                // the URL, so the test waits for it before reading.
                Assert.True(Harness.WaitFor(() => File.Exists(Harness.BrowserLog)));
                Assert.Equal(new[] { "https://www.microsoft.com/en-us/download/details.aspx?id=48145" }, Harness.TakeBrowsedUrls());
                Assert.Contains("Please install VC 2015 Runtime package(x64).", Harness.Messages());
            }
        }

        [Fact]
        public void AnExpiredSessionSendsTheUserBackToTheLoginWindow()
        {
            using (new AccountServer(AccountServer.Accounts("session@example.com", -1, 10)))
            {
                Harness.LogIn("session@example.com", "secret");
            }
            // Login ran against one server instance and the click goes to a fresh one with the
            // same accounts, which the test expects to reject the old session.
            using (new AccountServer(AccountServer.Accounts("session@example.com", -1, 10)))
            {
                ClickConnect();
                Assert.True(Harness.WaitForMessage("User session timeout, please login again"));
                // The logout runs once the message box is closed.
                Assert.True(Harness.WaitFor(() => !Program.loginForm.getIsLogin()));
                // Visibility is read on the UI thread through OnUi, and WaitFor retries until the
                // login window shows and the home window is hidden.
                Assert.True(Harness.WaitFor(() => Harness.OnUi(() => Program.loginForm.Visible && !Program.homeForm.Visible)));
            }
        }

        [Fact]
        public void NoAnsweringServerIsANetworkError()
        {
            using (new AccountServer(AccountServer.Accounts("network@example.com", -1, 10)))
            {
                Harness.LogIn("network@example.com", "secret");
            }
            // The click comes after the server's using block has ended, so nothing answers the
            // request.
            ClickConnect();
            Assert.True(Harness.WaitForMessage("Network error, please try again later."));
        }

        /// <summary>
        /// Device entry for a second machine; its model and name appear in the prompt below as
        /// "Windows OTHER-PC".
        /// </summary>
        const string OtherDevice = "{ \"identifier\": \"0f6a1c2e-other-device\", \"name\": \"OTHER-PC\", \"model\": \"Windows\" }";

        [Fact]
        public void APlanForOneDeviceInUseElsewhereAsksBeforeItConnects()
        {
            using (new AccountServer(AccountServer.Accounts("single@example.com", -1, 10, 1, OtherDevice)))
            {
                Harness.LogIn("single@example.com", "secret");
                // The answer is set before the click, so the harness replies to the
                // Continue/Cancel prompt with no user input.
                Harness.AnswerContinueCancel(DialogResult.Cancel);
                ClickConnect();
                Assert.True(Harness.WaitForMessage("Another device(Windows OTHER-PC) is connected using this account. 'Continue' will disconnect the online device."));
                // isStarting is read by reflection; waiting for it to clear shows the cancelled
                // start has finished before the test checks that no tunnel runs.
                Assert.True(Harness.WaitFor(() => !Harness.GetPrivate<bool>(Program.homeForm, "isStarting")));
                Assert.False(Program.homeForm.IsIVNRunning);

                Harness.AnswerContinueCancel(DialogResult.OK);
                ClickConnect();
                // Continue lets the start go ahead, and the wait allows up to 30000 ms for the
                // tunnel.
                Assert.True(Harness.WaitFor(() => Program.homeForm.IsIVNRunning, 30000));
            }
        }

        [Fact]
        public void AllDevicesInUseAndAnOfflineHomeProxyRefuseToConnect()
        {
            // Two device entries with different identifiers, matching the two connected devices
            // the expected message counts.
            string devices = OtherDevice + ", " + OtherDevice.Replace("other-device", "third-device");
            using (new AccountServer(AccountServer.Accounts("full@example.com", -1, 10, 2, devices)))
            {
                Harness.LogIn("full@example.com", "secret");
                ClickConnect();
                Assert.True(Harness.WaitForMessage("You have 2 devices connected already, please stop one to continue."));
            }
            // Reset clears the first login before the home-proxy account logs in.
            Harness.Reset();
            // These fields mark the account as using a fixed egress node whose home proxy is
            // offline, so the click must refuse to connect.
            string homeProxy = "\"IsFixedEgressNode\": 1, \"EgressNodeId\": \"home@example.com\", \"IsHomeproxyOnline\": 0";
            using (new AccountServer(AccountServer.Accounts("proxy@example.com", homeProxy: homeProxy)))
            {
                Harness.LogIn("proxy@example.com", "secret");
                ClickConnect();
                Assert.True(Harness.WaitForMessage("The corresponding home proxy is not online now, can not connect."));
                Assert.False(Program.homeForm.IsIVNRunning);
            }
        }
    }
}
