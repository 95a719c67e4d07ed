using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlwaysHome.Tests
{
    /// <summary>
    /// What the tests share: the settings that point the client at this machine, one UI thread
    /// with the program's forms on it, the stand-in account server, and the answers to the dialogs
    /// that the forms open.
    /// </summary>
    static class Harness
    {
        public static readonly string Top;
        public const string ServerIps = "127.0.0.1,127.0.0.2";
        static readonly List<string> messages = new List<string>();
        static DialogResult continueCancelAnswer = DialogResult.Cancel;

        static Harness()
        {
            Top = Path.GetDirectoryName(new Uri(typeof(Harness).Assembly.CodeBase).LocalPath);
            while (!Directory.Exists(Path.Combine(Top, "stubs")))
            {
                Top = Path.GetDirectoryName(Top);
            }
            // The client's data folder (LocalApplicationData, XDG_DATA_HOME under Mono) is the
            // tests' own, so that the user's stored session is left as it is.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "alwayshome-tests-data"));
            Environment.SetEnvironmentVariable("ALWAYSHOME_SERVER_IPS", ServerIps);
            Environment.SetEnvironmentVariable("ALWAYSHOME_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("ALWAYSHOME_BROWSER_LOG", BrowserLog);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Top, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The working directory is not the client's folder, where it finds WindowsIVN.exe and
            // tapinstall; the service stand-in looks for ivn-command there.
            Environment.CurrentDirectory = Path.GetTempPath();
            File.Delete(UserDat);

            Ui.Start(AnswerDialogs);
        }

        public static readonly string BrowserLog = Path.Combine(Path.GetTempPath(), "alwayshome-tests-browser.log");

        /// <summary>The URLs that reached the browser stand-in since the last call.</summary>
        public static string[] TakeBrowsedUrls()
        {
            string[] urls = File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : new string[0];
            File.Delete(BrowserLog);
            return urls;
        }

        public static string UserDat
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/TalvaLin/user.dat"; }
        }

        public static void OnUi(Action action)
        {
            Ui.Invoker.Invoke(action);
        }

        public static T OnUi<T>(Func<T> function)
        {
            return (T)Ui.Invoker.Invoke(function);
        }

        /// <summary>Calls a private method of the program on the UI thread.</summary>
        public static object CallPrivate(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            return OnUi(() => info.Invoke(target, args));
        }

        public static T GetPrivate<T>(object target, string field)
        {
            FieldInfo info = target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            return OnUi(() => (T)info.GetValue(target));
        }

        /// <summary>Clicks a control the way the user does, raising its Click event.</summary>
        public static void Click(object form, string control)
        {
            Control target = GetPrivate<Control>(form, control);
            OnUi(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { EventArgs.Empty }));
        }

        /// <summary>Answers every modal window as the user would: keeps what it shows (a message
        /// box's text, the text of the other windows' controls), then closes it with OK, or for the
        /// Continue/Cancel dialog with the answer the test chose.</summary>
        static void AnswerDialogs(object sender, EventArgs e)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || !form.Visible)
                {
                    continue;
                }
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                lock (messages)
                {
                    messages.Add(text != null ? (string)text.GetValue(form) : form.GetType().Name + ": " + Texts(form));
                }
                form.DialogResult = form is FormContinueCancel ? continueCancelAnswer : DialogResult.OK;
            }
        }

        static string Texts(Control control)
        {
            return string.Join(" ", control.Controls.Cast<Control>().Select(c => c.Text + " " + Texts(c)));
        }

        /// <summary>Puts the client back where a user finds it: no tunnel, nothing shown, logged out.</summary>
        public static void Reset()
        {
            if (Program.homeForm.IsIVNRunning)
            {
                OnUi(() => Program.homeForm.StopIVN());
            }
            OnUi(() =>
            {
                Program.loginForm.setIsLogin(false);
                Program.homeForm.Cursor = Cursors.Default;
                Program.homeForm.Hide();
                Program.loginForm.Show();
                Program.frontForm = Program.loginForm;
            });
            ForgetMessages();
            continueCancelAnswer = DialogResult.Cancel;
        }

        public static void AnswerContinueCancel(DialogResult answer)
        {
            continueCancelAnswer = answer;
        }

        /// <summary>Waits up to timeout for a message box whose text contains text.</summary>
        public static bool WaitForMessage(string text, int timeout = 15000)
        {
            return WaitFor(() => Messages().Any(m => m.Contains(text)), timeout);
        }

        /// <summary>What the dialogs showed since the last ForgetMessages.</summary>
        public static List<string> Messages()
        {
            lock (messages)
            {
                return messages.ToList();
            }
        }

        public static void ForgetMessages()
        {
            lock (messages)
            {
                messages.Clear();
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeout = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeout)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Logs in through the login window as the user does.</summary>
        public static void LogIn(string email, string password)
        {
            OnUi(() =>
            {
                GetPrivate<TextBox>(Program.loginForm, "textBoxAccount").Text = email;
                GetPrivate<TextBox>(Program.loginForm, "textBoxPassword").Text = password;
            });
            Click(Program.loginForm, "btnLogin");
        }
    }

    /// <summary>
    /// The UI thread, with the program's forms made on it as Program.Main makes them. It touches
    /// nothing of Harness while Harness is being initialised.
    /// </summary>
    static class Ui
    {
        public static Control Invoker;

        public static void Start(EventHandler answerDialogs)
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Invoker = new Control();
                Invoker.CreateControl();
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer();
                answer.Interval = 100;
                answer.Tick += answerDialogs;
                answer.Start();
                Program.loginForm = new FormLogin();
                Program.homeForm = new FormHome();
                Program.updateForm = new FormUpdate();
                Program.frontForm = Program.loginForm;
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
        }
    }

    /// <summary>
    /// The stand-in account server on this machine's loopback addresses, on an accounts file of
    /// the test's own, with the certificate that the client trusts, or if not trusted, with one
    /// that it must refuse.
    /// </summary>
    sealed class AccountServer : IDisposable
    {
        readonly Process process;
        readonly string accountsFile = Path.GetTempFileName();

        public AccountServer(string accountsJson, bool trusted = true)
        {
            File.WriteAllText(accountsFile, accountsJson);
            process = new Process();
            process.StartInfo.FileName = "dotnet";
            process.StartInfo.Arguments = "\"" + Path.Combine(Harness.Top, "stubs", "server", "bin", "AccountServer.dll") + "\" --accounts \"" + accountsFile + "\" --ips " + Harness.ServerIps
                + (trusted ? " --certificate \"" + Path.Combine(Harness.Top, "stubs", "server", "bin", "AlwaysHome.pfx") + "\"" : "");
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            foreach (string ip in Harness.ServerIps.Split(','))
            {
                process.StandardOutput.ReadLine();
            }
        }

        /// <summary>An accounts file with one account; plan dates are days from now (null: none).</summary>
        public static string Accounts(string email, int? startDays = null, int? expireDays = null, int maxDevices = 1, string devices = "", string homeProxy = "\"IsFixedEgressNode\": 2, \"EgressNodeId\": \"\", \"IsHomeproxyOnline\": 0", string minVersion = "1.0.0.0", string password = "secret")
        {
            string plan = startDays == null ? "" : "\"start_time\": \"" + DateTime.UtcNow.AddDays(startDays.Value).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\", \"expire_time\": \"" + DateTime.UtcNow.AddDays(expireDays.Value).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",";
            return "{ \"version\": \"2.0.0.0\", \"min_version\": \"" + minVersion + "\", \"url\": \"https://www.talvalin.example/website/download/\", \"accounts\": [ { \"email\": \"" + email + "\", \"password\": \"" + password + "\", " + plan
                + " \"referral_code\": \"REF-" + email.Split('@')[0] + "\", \"max_devices\": " + maxDevices + ", \"devices\": [" + devices + "], " + homeProxy + " } ] }";
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(accountsFile);
        }
    }
}
