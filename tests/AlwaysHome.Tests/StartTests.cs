/*
 * Runs the real client as separate processes through its launcher in the bin folder and drives it
 * from outside the test process. It uses xdotool to find and click windows, a python3 Xlib snippet
 * to send a window-close request, and a trayer system tray to host the tray icon. Helper processes
 * are found by scanning /proc for a command line that mentions WindowsIVN.exe. Each test waits
 * with timeouts, and in its finally block it kills any process still running, so a failed
 * assertion does not leave clients behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlwaysHome.Tests
{
    /// <summary>The client started as a user starts it, in a process of its own.</summary>
    public class StartTests
    {
        /// <summary>
        /// Resets the in-process harness and hides its login form on the UI thread before each
        /// test.
        /// </summary>
        public StartTests()
        {
            Harness.Reset();
            Harness.OnUi(() => Program.loginForm.Hide());
        }

        static Process Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            // Runs from the bin folder under Harness.Top without a shell, so the arguments are
            // passed exactly as given.
            info.WorkingDirectory = Path.Combine(Harness.Top, "bin");
            return Process.Start(info);
        }

        static string XdoTool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process xdotool = Process.Start(info);
            // Reads all of the output before WaitForExit, so a full pipe cannot block xdotool. A
            // search can print several window ids, one per line.
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output.Trim();
        }

        /// <summary>Asks a window to close, as a window manager does when the user closes it.</summary>
        static void CloseWindow(string window)
        {
            // Sends a WM_PROTOCOLS ClientMessage that carries WM_DELETE_WINDOW to the window id
            // given as the script's argument, and flushes the display so the request goes out
            // before python exits.
            Start("/usr/bin/python3", "-c \"import sys; from Xlib import X, display, protocol; d = display.Display(); w = d.create_resource_object('window', int(sys.argv[1])); a = d.intern_atom; "
                + "w.send_event(protocol.event.ClientMessage(window=w, client_type=a('WM_PROTOCOLS'), data=(32, [a('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0]))); d.flush()\" " + window).WaitForExit();
        }

        static Process[] Helpers()
        {
            // Scans every process for a /proc cmdline that contains WindowsIVN.exe. The
            // File.Exists check skips entries that have no such file.
            return Process.GetProcesses().Where(p => File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("WindowsIVN.exe")).ToArray();
        }

        static Process StartClient()
        {
            // The launcher that stubs/setup.sh makes, as the start command runs the client.
            return Start(Path.Combine(Harness.Top, "bin", "AlwaysHome"), "AlwaysHome.exe");
        }

        [Fact]
        public void ASecondStartEndsItselfAndTheFirstStaysUntilItsWindowIsClosed()
        {
            // The first client must show a visible window named AlwaysHome before the second one
            // starts, so the second finds it already running.
            Process first = StartClient();
            try
            {
                string window = "";
                Assert.True(Harness.WaitFor(() => (window = XdoTool("search --onlyvisible --pid " + first.Id + " --name AlwaysHome")).Length > 0));
                Process second = StartClient();
                // The second start must end by itself within 15 s while the first one keeps
                // running.
                Assert.True(second.WaitForExit(15000));
                Assert.False(first.HasExited);

                // Closes the first window that was listed. Only then is the first client expected
                // to exit.
                CloseWindow(window.Split('\n')[0]);
                Assert.True(first.WaitForExit(15000), "client still running");
            }
            finally
            {
                // Kills the first client if an assertion failed before it exited.
                if (!first.HasExited)
                {
                    first.Kill();
                    first.WaitForExit();
                }
            }
        }

        [Fact]
        public void TrayExitStopsTheTunnelAndEndsTheClient()
        {
            using (new AccountServer(AccountServer.Accounts("exit@example.com", -1, 10)))
            {
                // The session that the login stores in user.dat opens the home window at start.
                Harness.LogIn("exit@example.com", "secret");
                // Reset and hide again, so that the only thing showing the home window is the
                // session that LogIn stored.
                Harness.Reset();
                Harness.OnUi(() => Program.loginForm.Hide());
                // A 40 × 24 pixel tray at the top-left edge gives the tray icon a known position
                // near (12, 12).
                Process tray = Start("trayer", "--edge top --align left --widthtype pixel --width 40 --height 24");
                Process client = StartClient();
                try
                {
                    string window = "";
                    Assert.True(Harness.WaitFor(() => (window = XdoTool("search --onlyvisible --pid " + client.Id + " --name AlwaysHome")).Length > 0));
                    // Waits a second after the window appears before clicking at (180, 300). That
                    // click must start the tunnel, because exactly one helper has to appear within
                    // 30 s.
                    Thread.Sleep(1000);
                    XdoTool("mousemove --window " + window.Split('\n')[0] + " 180 300 click 1");
                    Assert.True(Harness.WaitFor(() => Helpers().Length == 1, 30000), "helpers: " + Helpers().Length);
                    // The helper's pid is kept so its /proc entry can be watched after the client
                    // exits.
                    int helper = Helpers()[0].Id;

                    // The tray icon sits in the tray at the top left; Exit is the last of four items.
                    XdoTool("mousemove 12 12 click 3");
                    // The pause gives the context menu time to open before the click on its item.
                    Thread.Sleep(1000);
                    XdoTool("mousemove 62 89 click 1");
                    Assert.True(client.WaitForExit(15000), "client still running");
                    // The helper must be gone as well, which shows that Exit stopped the tunnel
                    // and did not just close the client.
                    Assert.True(Harness.WaitFor(() => !Directory.Exists("/proc/" + helper)), "helper still running");
                }
                finally
                {
                    // Cleanup kills the client first and then the tray.
                    if (!client.HasExited)
                    {
                        client.Kill();
                        client.WaitForExit();
                    }
                    if (!tray.HasExited)
                    {
                        tray.Kill();
                    }
                }
            }
        }
    }
}
