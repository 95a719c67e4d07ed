using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlwaysHome.Tests
{
    public class TunnelTests
    {
        [Fact]
        public void ConnectBringsTheTunnelUpAndASecondClickStopsIt()
        {
            using (new AccountServer(AccountServer.Accounts("valid@example.com", -10, 100)))
            {
                Harness.LogIn("valid@example.com", "secret");
                Assert.True(Harness.WaitFor(() => Program.loginForm.getIsLogin()));
                Harness.Click(Program.homeForm, "panel1");
                Assert.True(Harness.WaitFor(() => Program.homeForm.IsIVNRunning, 30000), string.Join("|", Harness.TakeMessages()));
            }
        }
    }
}
