/*
 * Tests the tunnel from inside the client's own process through a harness that clicks controls,
 * reads private fields and runs code on the UI thread. Each test logs in against a fresh account
 * server and connects by clicking panel1. They then check real ICMP traffic through the
 * TAP-WinAdapter interface, the duration and traffic labels, restarts caused by a command file or
 * a killed helper, and the helper log window. IVNManager instances are compared by reference,
 * since a restart replaces the private ivnManager field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlwaysHome.Tests
{
    /// <summary>The tunnel itself, with an account that has a plan.</summary>
    public class TunnelTests : IDisposable
    {
        readonly AccountServer server;

        public TunnelTests()
        {
            Harness.Reset();
            // A password with a space reaches the helper whole.
            server = new AccountServer(AccountServer.Accounts("tunnel@example.com", -10, 100, password: "open sesame"));
            Harness.LogIn("tunnel@example.com", "open sesame");
        }

        public void Dispose()
        {
            // The harness is reset before the account server is disposed.
            Harness.Reset();
            server.Dispose();
        }

        static IVNManager Manager
        {
            // Read fresh on every access, so a test can tell a replaced manager from the one it
            // saved.
            get { return Harness.GetPrivate<IVNManager>(Program.homeForm, "ivnManager"); }
        }

        static string Label(string name)
        {
            return Harness.OnUi(() => Harness.GetPrivate<Label>(Program.homeForm, name).Text);
        }

        static void Connect()
        {
            Harness.Click(Program.homeForm, "panel1");
            // Waits up to 30 s. On failure the harness messages, joined with '|', become the
            // assertion text.
            Assert.True(Harness.WaitFor(() => Program.homeForm.IsIVNRunning, 30000), string.Join("|", Harness.Messages()));
        }

        [Fact]
        public void ConnectCarriesTrafficCountsTheDurationAndASecondClickDisconnects()
        {
            Connect();
            WaveView button = Harness.GetPrivate<WaveView>(Program.homeForm, "panel1");
            // The start icon must switch off and the duration label must move past zero, which is
            // accepted in either a 3-digit or 2-digit hour format.
            Assert.True(Harness.WaitFor(() => !Harness.GetPrivate<bool>(button, "mIsStartIcon")));
            Assert.True(Harness.WaitFor(() => Label("lblDurtaion") != "000:00:00" && Label("lblDurtaion") != "00:00:00"));

            int replies = 0;
            using (PacketSocket tap = new PacketSocket("TAP-WinAdapter"))
            {
                for (ushort i = 0; i < 100; i++)
                {
                    // One request at a time. Each one waits up to 200 ms for its reply before the
                    // next is sent.
                    tap.Send(PacketSocket.EchoRequest(i, 1400));
                    byte[] reply = tap.Receive();
                    // A reply counts only if its ICMP type at offset 20 is 0, an echo reply, and
                    // its sequence at offsets 26 and 27 matches the request.
                    if (reply != null && reply[20] == 0 && reply[26] == (byte)(i >> 8) && reply[27] == (byte)i)
                    {
                        replies++;
                    }
                }
            }
            // Up to 9 lost or late replies are tolerated.
            Assert.True(replies > 90, replies + " replies");
            // 100 requests and their replies of 1428 bytes each: about 0.27 MB.
            Assert.True(Harness.WaitFor(() => Label("lblFlow") == "0.27 MB"), Label("lblFlow"));

            // The helper is captured before the second click, because the manager's process is
            // checked after disconnecting.
            Process helper = Manager.getIVNProcess();
            Harness.Click(Program.homeForm, "panel1");
            // These are checked at once, without waiting, so the disconnect must be complete by
            // the time Click returns.
            Assert.False(Program.homeForm.IsIVNRunning);
            Assert.True(helper.HasExited);
            Assert.True(Harness.GetPrivate<bool>(button, "mIsStartIcon"));
        }

        [Fact]
        public void TheServiceCanTakeTheTunnelOfflineOrRestartItAndADeadHelperIsRestarted()
        {
            // The command file is written in the working directory, where the client looks for it.
            string command = Path.Combine(Environment.CurrentDirectory, "ivn-command");
            Connect();
            IVNManager first = Manager;
            File.WriteAllText(command, "restart");
            // A restart must produce a new manager with its tunnel started.
            Assert.True(Harness.WaitFor(() => Manager != first && Manager.IsIVNStarted, 30000));

            IVNManager second = Manager;
            // Killing the helper must likewise lead to a new manager within 30 s, with the tunnel
            // still reported as running.
            second.getIVNProcess().Kill();
            Assert.True(Harness.WaitFor(() => Manager != second && Manager.IsIVNStarted, 30000));
            Assert.True(Program.homeForm.IsIVNRunning);

            File.WriteAllText(command, "offline");
            Assert.True(Harness.WaitFor(() => !Program.homeForm.IsIVNRunning));
            // Going offline stops the tunnel and ends the helper.
            Assert.True(Harness.WaitFor(() => Manager.getIVNProcess().HasExited));

            // A restart that cannot bring the tunnel up, here for want of an adapter, stops it.
            Connect();
            // Deletes the adapter before killing the helper, so the automatic restart fails.
            Process.Start("ip", "link delete TAP-WinAdapter").WaitForExit();
            Manager.getIVNProcess().Kill();
            Assert.True(Harness.WaitFor(() => !Program.homeForm.IsIVNRunning, 30000));
        }

        [Fact]
        public void CtrlLShowsTheHelpersOutputWhichCopyPutsOnTheClipboard()
        {
            Connect();
            // Waits for the helper's run line to appear in its log before asking for the log
            // window.
            Assert.True(Harness.WaitFor(() => Manager.ReadIVNLog().Contains("Out: windows ivn run")));
            // Calls the key handler directly with Ctrl+L and a null sender.
            Harness.CallPrivate(Program.homeForm, "FormHome_KeyDown", null, new KeyEventArgs(Keys.L | Keys.Control));
            // The recorded message must carry both the host_ips line and the run line of the
            // helper output.
            Assert.Contains(Harness.Messages(), m => m.StartsWith("FormIVNLog: ") && m.Contains("Out: host_ips: 127.0.0.") && m.Contains("Out: windows ivn run"));

            // A separate FormIVNLog is created and shown on the UI thread to test its Copy and
            // Close buttons on their own.
            FormIVNLog log = Harness.OnUi(() => new FormIVNLog());
            Harness.OnUi(() => log.Show());
            // An empty log has nothing to copy.
            Harness.Click(log, "btnIVNLogCopy");
            Harness.OnUi(() => log.SetText(Manager.ReadIVNLog()));
            Harness.Click(log, "btnIVNLogCopy");
            // The clipboard is read on the UI thread and must equal the whole log.
            Assert.Equal(Manager.ReadIVNLog(), Harness.OnUi(() => Clipboard.GetText()));
            Harness.Click(log, "btnIVNLogClose");
            // Close must dispose the form, not just hide it.
            Assert.True(Harness.OnUi(() => log.IsDisposed));
        }
    }
}
