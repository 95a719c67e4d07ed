/*
 * Runs a user's connection from the home form. A click on the wave panel checks prerequisites and
 * then the customer plan fetched from the server. It then starts an IVNManager and waits up to 70
 * s for it to report started. While connected, traffic callbacks update the flow label, a 1 s
 * timer advances the elapsed-time label, and a 6 s timer refreshes the plan dates. A background
 * health thread, woken through SetRestartEvent, rechecks the plan and then either swaps in a new
 * manager on the UI thread or stops the connection. ivnManager, the flow counters under flowLock
 * and the isSuspend and ivn_health_doing flags are shared between the UI, timer and health
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlwaysHome.Properties;
using WindowsInstaller;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using Newtonsoft.Json;
using System.Timers;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace AlwaysHome
{
    public partial class FormHome : FormCommonBase
    {

        /// <summary>
        /// Seconds counted by timerTime since the connection came up; StopIVN zeroes it when it
        /// disables the timer.
        /// </summary>
        private int refreshTimeControlCount = 0;
        private bool ivnRunning = false;
        private IVNManager ivnManager = null;
        /// <summary>
        /// Refreshes the start, end and plan labels every 6 s; getCustomerInfo attaches the handler
        /// and enables it the first time it runs, and nothing here disables it again.
        /// </summary>
        private System.Timers.Timer timerShow = new System.Timers.Timer(6000);
        /// <summary>
        /// Ticks once a second on a thread-pool thread, which is why refreshTimeControl marshals
        /// through Invoke; only startConnect enables it.
        /// </summary>
        private System.Timers.Timer timerTime = new System.Timers.Timer(1000);
        /// <summary>
        /// Guards ivnRunning so IsIVNRunning can be read and written from the UI, timer and health
        /// threads.
        /// </summary>
        private object ivnRunningLock = new object();
        private object startIVNLock = new object();
        private object ivnHeartCountLock = new object();

        private Thread ivn_health;
        private string referral_code = "";
        /// <summary>
        /// Set true when StartIVN's wait ends, whatever the outcome, and false at the start of
        /// StopIVN; the health thread drops wake-ups while it is false.
        /// </summary>
        private bool ivn_health_doing = false;
        /// <summary>
        /// AutoReset, so each Set releases the health thread's WaitOne exactly once and the handle
        /// then closes again.
        /// </summary>
        EventWaitHandle healthEventObject = new EventWaitHandle(false, EventResetMode.AutoReset);
        bool isStarting = false;
        /// <summary>
        /// Mirrors the last NetworkAvailabilityChanged report; the health thread polls
        /// InternetGetConnectedState instead.
        /// </summary>
        bool isNetworkConnected = true;
        /// <summary>
        /// Set and cleared by OnPowerModeChange; the health thread busy-waits in 100 ms steps while
        /// it is true.
        /// </summary>
        bool isSuspend = false;
        public bool IsIVNRunning
        {
            get { lock (ivnRunningLock) { return ivnRunning; } }
            set { lock (ivnRunningLock) { ivnRunning = value; } }
        }



        /// <summary>
        /// Win32 call that reports whether the machine has an internet connection; callers here
        /// discard the flags out value.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        public static extern bool InternetGetConnectedState(out int description, int reservedValue);

        /// <summary>
        /// The health thread starts once and lives for the life of the form, idle on
        /// healthEventObject.
        /// </summary>
        public FormHome()
        {
            InitializeComponent();
            // Elapsed is wired once here, but ticks only start when startConnect enables the timer
            // after a successful start.
            timerTime.Elapsed += refreshTimeControl;
            ParameterizedThreadStart ts = new ParameterizedThreadStart(ivnHealthThread);

            // Power and network notifications arrive on system threads and only set flags, which
            // the health thread polls.
            SystemEvents.PowerModeChanged += OnPowerModeChange;
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(AvailabilityChanged);
            ivn_health = new Thread(ts);
            // A background thread does not keep the process alive, so the endless health loop ends
            // when the application exits.
            ivn_health.IsBackground = true;
            // The form passes itself as the thread argument; the loop reads shared state back
            // through that reference.
            ivn_health.Start(this);
        }


        object getCustomerInfoLock = new object();
        /// <summary>
        /// Loops forever: sleep on healthEventObject, check whether a restart makes sense, then
        /// either restart the manager or stop the connection, in both cases through Invoke on the
        /// UI thread.
        /// </summary>
        private async void ivnHealthThread(object arg)
        {
            FormHome form = (FormHome)arg;
            while (true)
            {
                form.healthEventObject.WaitOne();
                System.Console.WriteLine("Child Thread Exit at " + DateTime.Now);
                // Wake-ups are discarded unless a connection is active and the user is logged in.
                if (!ivn_health_doing || !Program.loginForm.getIsLogin()) continue;
                // Snapshot of the current manager; if StartIVN or restartDeadIvn replaces it
                // meanwhile, this wake-up is abandoned.
                IVNManager ivnMgr = form.ivnManager;
                if (ivnMgr == null || !ivnMgr.IsIVNStarted) continue;
                // Waits while the machine is suspended or offline, polling every 100 ms, and
                // leaves early if the manager was replaced.
                Thread.Sleep(500);
                while (isSuspend || !InternetGetConnectedState(out _, 0))
                {
                    Thread.Sleep(100);
                    if (ivnMgr != form.ivnManager)
                    {
                        break;
                    }
                }

                int ivnStartCount = 0;
                bool foundStartFlag = false;
                if (ivnMgr != form.ivnManager) continue;
                // Each pass fetches the customer info once; a result always ends the loop with a
                // decision, while a null result sleeps 1 s and tries again.
                while (true)
                {
                    while (isSuspend)
                    {
                        Thread.Sleep(100);
                    }
                    // This thread has no synchronization context, so the code after this await
                    // continues on a thread-pool thread.
                    UserConfigurationInfo userConfigurationInfo = await getCustomerInfo();
                    if (userConfigurationInfo != null)
                    {
                        System.Console.WriteLine("Restart using " + ivnStartCount + " seconds at " + DateTime.Now);
                        // A Normal plan leads to a restart when the service is idle or in use by
                        // this device; another device blocks it if MaxDeviceNum is 1 or the count
                        // is full. With MaxDeviceNum 3, CurrentDeviceNum 2 restarts and 3 stops.
                        // Any other status, Forbidden included, stops.
                        if (userConfigurationInfo.PlanStatus.Equals("Normal"))
                        {
                            if (!userConfigurationInfo.ServiceInUse.Equals("true"))
                            {
                                foundStartFlag = true;
                            }
                            else
                            {
                                DeviceInfo deviceInfo = DeviceInfo.getDeviceInfo();
                                if (userConfigurationInfo.DeviceIdentifier == null || !userConfigurationInfo.DeviceIdentifier.Equals(deviceInfo.DeviceIdentifier))
                                {
                                    if (userConfigurationInfo.MaxDeviceNum == 1 || userConfigurationInfo.CurrentDeviceNum >= userConfigurationInfo.MaxDeviceNum)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        foundStartFlag = true;
                                    }
                                }
                                else
                                {
                                    foundStartFlag = true;
                                }
                            }

                        }
                        else
                        {
                            break;
                        }

                        // Carries the displayed total into baseFlow so the new manager's counts
                        // add to it; 50 MB shown plus 1 MB reported by the new manager displays 51
                        // MB.
                        lock (flowLock)
                        {
                            baseFlow = lastFlow;
                        }
                        Action threadrestart = () =>
                        {
                            restartDeadIvn();
                        };
                        // Invoke runs restartDeadIvn on the UI thread, but because that method is
                        // async void, Invoke returns at its first await while its 70 s wait is
                        // still running.
                        this.Invoke(threadrestart);

                        break;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }

                    // Counts only failed fetches, since every non-null result has already left the
                    // loop; retrying stops after 30 failures or once the current manager no longer
                    // reports started.
                    if (ivnManager.IsIVNStarted)
                    {
                        ivnStartCount++;
                    }
                    else
                    {
                        break;
                    }

                    if (ivnStartCount >= 30)
                    {
                        break;
                    }
                }

                // Reached without a restart decision, meaning the plan or device check failed, the
                // manager stopped or the fetches kept failing, so the connection is torn down on
                // the UI thread.
                if (!foundStartFlag)
                {
                    Action threadstop = () =>
                    {
                        StopIVN();
                    };
                    this.Invoke(threadstop);

                }
            }
        }
        /// <summary>
        /// Resume and Suspend toggle the flag; other modes such as StatusChange leave it unchanged.
        /// </summary>
        private void OnPowerModeChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    isSuspend = false;
                    break;
                case PowerModes.Suspend:
                    isSuspend = true;
                    break;
            }
        }
        private void AvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                isNetworkConnected = true;
            }
            else
            {
                isNetworkConnected = false;
            }
        }
        /// <summary>
        /// Hides Form.Show rather than overriding it, so the labels are filled right away only when
        /// Show is called through a FormHome reference.
        /// </summary>
        public void Show()
        {
            base.Show();
            refreshShow(null, null);
        }

        /// <summary>
        /// Called from the UI thread and from timerShow's pool thread; Control.Invoke runs each
        /// label update on the UI thread in both cases. The balance is whole remaining days plus
        /// one: an expiry 2.5 days away shows 3 days.
        /// </summary>
        private void refreshShow(object source, ElapsedEventArgs e)
        {
            Action<string> actionStart = (x) =>
            {
                lblStart.Text = x;
            };
            lblStart.Invoke(actionStart, "Start: " + AppConstant.startTime.ToString());

            Action<string> actionEnd = (x) =>
            {
                lblEnd.Text = x;
            };
            lblEnd.Invoke(actionEnd, "End: " + AppConstant.expireTime.ToString());

            Action<string> actionPlan = (x) =>
            {
                lblPlan.Text = x;
            };
            lblPlan.Invoke(actionPlan, string.Format("Plan balance: {0} days", ((int)(AppConstant.expireTime - System.DateTime.Now).TotalDays + 1)));
        }
        /// <summary>
        /// Formats the second count as hours, minutes and seconds, so 3725 becomes 001:02:05; the
        /// hours field is padded to three digits.
        /// </summary>
        private void refreshTimeControl(object source, ElapsedEventArgs e)
        {
            refreshTimeControlCount++;
            string time = string.Format("{0:D3}:{1:D2}:{2:D2}", refreshTimeControlCount / 3600, (refreshTimeControlCount % 3600) / 60, (refreshTimeControlCount % 60));
            Action<string> actionTime = (x) =>
            {
                lblDurtaion.Text = x;
            };
            lblDurtaion.Invoke(actionTime, time);
        }
        /// <summary>
        /// Accepts a date and a time separated by a space, with the date split by '/' or '-' and an
        /// optional trailing Z dropped, and builds a UTC-kind DateTime. Null, empty or other shapes
        /// return DateTime.MinValue, while non-numeric parts make Convert.ToInt32 throw.
        /// </summary>
        private DateTime ParseDateTimeFromString(string dt_str)
        {
            if (dt_str == null || dt_str.Length == 0) return DateTime.MinValue;
            if (dt_str.EndsWith("Z"))
            {
                dt_str = dt_str.Remove(dt_str.Length - 1);
            }

            string[] sliptTime = dt_str.Split(' ');
            if (sliptTime.Length > 1)
            {
                string[] parts = sliptTime[0].Split('/');
                if (parts.Length == 1)
                {
                    parts = sliptTime[0].Split('-');
                }
                string[] times = sliptTime[1].Split(':');
                if (parts.Length > 2 && times.Length > 2)
                {
                    return new DateTime(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]), Convert.ToInt32(parts[2]), Convert.ToInt32(times[0]), Convert.ToInt32(times[1]), Convert.ToInt32(times[2]), DateTimeKind.Utc);
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Wakes the health thread for one restart check; IvnManager_ivnCommand calls it for the
        /// remote restart command.
        /// </summary>
        public void SetRestartEvent()
        {
            healthEventObject.Set();
        }

        /// <summary>
        /// Returns null for an empty response or a body without data, and a stub holding only
        /// PlanStatus Forbidden when the server answers Forbidden. Along the way it stores the plan
        /// dates, saves them through the login form, keeps the referral code, refreshes the labels
        /// and starts timerShow.
        /// </summary>
        public async Task<UserConfigurationInfo> getCustomerInfo()
        {
            string response = "";
            UserConfigurationInfo userConfigurationInfo = null;

            response = await UserHttpManager.getInstance().getCustomerInfo();
            if (response.Length > 0)
            {
                if (response == "Forbidden")
                {
                    userConfigurationInfo = new UserConfigurationInfo();
                    userConfigurationInfo.PlanStatus = "Forbidden";
                    return userConfigurationInfo;
                }
                // JObject.Parse throws on a body that is not JSON, and that exception reaches the
                // caller.
                JObject dataObject = JObject.Parse(response);
                if (dataObject != null && dataObject["data"] != null)
                {
                    // Defaults used when the server omits plan_status or service_in_use.
                    String planStatus = "NoPlan";
                    String serviceInUse = "false";
                    if (dataObject["data"]["start_time"] != null)
                    {
                        // Strings without an offset are read as UTC and the result is kept in UTC.
                        AppConstant.startTime = DateTime.Parse(dataObject["data"]["start_time"].ToString(), System.Globalization.CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    }
                    if (dataObject["data"]["expire_time"] != null)
                    {
                        AppConstant.expireTime = DateTime.Parse(dataObject["data"]["expire_time"].ToString(), System.Globalization.CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    }
                    Program.loginForm.SaveConstant();

                    if (dataObject["data"]["plan_status"] != null)
                    {
                        planStatus = dataObject["data"]["plan_status"].ToString();
                    }
                    if (dataObject["data"]["service_in_use"] != null)
                    {
                        serviceInUse = dataObject["data"]["service_in_use"].ToString();
                    }
                    if (dataObject["data"]["referral_code"] != null)
                    {
                        referral_code = dataObject["data"]["referral_code"].ToString();
                    }
                    refreshShow(null, null);
                    // The configuration sits under data.configuration.data; the plan and service
                    // fields from the outer object then overwrite whatever the deserialized object
                    // held.
                    userConfigurationInfo = JsonConvert.DeserializeObject<UserConfigurationInfo>(dataObject["data"]["configuration"]["data"].ToString());
                    userConfigurationInfo.PlanStatus = planStatus;
                    userConfigurationInfo.ServiceInUse = serviceInUse;
                }
            }

            if (!timerShow.Enabled)
            {
                timerShow.Elapsed += refreshShow;
                timerShow.AutoReset = true;
                timerShow.Enabled = true;
            }


            return userConfigurationInfo;
        }

        /// <summary>
        /// Creates a fresh manager, subscribes the traffic and command handlers, and polls every
        /// 100 ms for up to 700 rounds, about 70 s, on a pool thread so the UI stays responsive.
        /// The result is false if the manager reports stopped or the time runs out.
        /// </summary>
        public async Task<bool> StartIVN()
        {
            ivnManager = new IVNManager();
            bool ivnStarted = await Task.Run(() =>
            {
                bool ivnSucc = false;
                //获得流量信息用于显示
                ivnManager.ivnTraffic += IvnManager_ivnTraffic;
                //获得来自远端的指令
                ivnManager.ivnCommand += IvnManager_ivnCommand;
                //启动ivn
                ivnManager.StartIVN();

                for (int i = 0; i < 700; i++)
                {
                    if (ivnManager.IsIVNStopped)
                    {
                        break;
                    }
                    if (ivnManager.IsIVNStarted)
                    {
                        ivnSucc = true;
                        break;
                    }
                    Thread.Sleep(100);
                }
                return ivnSucc;
            });
            // Set even on failure; the failure path in startConnect calls StopIVN, which clears it
            // again.
            ivn_health_doing = true;
            return ivnStarted;
        }

        /// <summary>
        /// Invoked by the health thread. If the current manager no longer reports started it does
        /// nothing; otherwise it stops that manager and starts a new one with the same handlers.
        /// </summary>
        private async void restartDeadIvn()
        {
            if (ivnManager != null)
            {
                if (!ivnManager.IsIVNStarted) return;
                ivnManager.StopIVN(true);
            }
            ivnManager = new IVNManager();
            //获得流量信息用于显示
            ivnManager.ivnTraffic += IvnManager_ivnTraffic;
            //获得来自远端的指令
            ivnManager.ivnCommand += IvnManager_ivnCommand;
            //启动ivn
            ivnManager.StartIVN();

            bool startSuccess = false;
            // Same 70 s wait as StartIVN; if the new manager does not start, the tunnel is stopped
            // as a disconnect stops it.
            await Task.Run(() =>
            {
                for (int i = 0; i < 700; i++)
                {
                    if (ivnManager.IsIVNStopped)
                    {
                        break;
                    }
                    if (ivnManager.IsIVNStarted)
                    {
                        startSuccess = true;
                        break;
                    }
                    Thread.Sleep(100);
                }
            });
            if (!startSuccess)
            {
                StopIVN();
            }


        }

        //根据远端的指令，决定是否停止ivn服务
        private void IvnManager_ivnCommand(string cmd)
        {
            // Runs on the UI thread and treats WaitCursor as a busy flag: while another operation
            // holds it, it waits up to 100 rounds of 100 ms, pumping messages, and drops the
            // command if it is still busy after the last round.
            Action<string> actionStop = (x) =>
            {
                for (int i = 0; i < 100; i++)
                {
                    if (this.Cursor == Cursors.WaitCursor)
                    {
                        Thread.Sleep(100);
                        Application.DoEvents();
                        if (i >= 99)
                        {
                            return;
                        }
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                // Claims the busy flag so panel clicks are ignored while the command is handled;
                // offline stops the connection, restart wakes the health thread, and any other
                // command is ignored.
                this.Cursor = Cursors.WaitCursor;
                if (x.Equals("offline"))
                {
                    Action threadStop = () =>
                    {
                        StopIVN();
                    };
                    this.Invoke(threadStop);
                }
                else if (x.Equals("restart"))
                {
                    SetRestartEvent();
                }

                this.Cursor = Cursors.Default;

            };
            this.Invoke(actionStop, cmd);

        }

        /// <summary>
        /// baseFlow is the total carried over from managers replaced in this session, and lastFlow
        /// the most recent displayed total; startConnect resets both to zero.
        /// </summary>
        object flowLock = new object();
        long baseFlow = 0, lastFlow = 0;
        //根据流量信息，刷新界面上的流量信息内容
        private void IvnManager_ivnTraffic(long flow)
        {
            // Adds the manager's count to the carried-over base and shows it in MB with two
            // decimals, so base 0 and 5,242,880 reported yields 5.00 MB.
            Action<string> actionFlow = (x) =>
            {
                lblFlow.Text = x;
            };
            long tmpFlow;
            lock (flowLock)
            {
                tmpFlow = baseFlow + flow;
                lastFlow = tmpFlow;
            }
            lblFlow.Invoke(actionFlow, string.Format("{0:0.00} MB", (tmpFlow / 1024.0 / 1024.0)));
        }

        //IVN连接断开时的处理
        //防止TimerTime重复
        //设置标志位 = false
        public void StopIVN()
        {
            // Cleared first so health-thread wake-ups arriving during the stop are ignored.
            ivn_health_doing = false;
            if (ivnManager != null)
            {
                ivnManager.StopIVN(false);
            }

            Action threadreset = () =>
            {
                panel1.ResetDraw(Color.FromArgb(20, 157, 216));
            };
            // Invoke makes the reset safe from both the UI thread and the health thread.
            panel1.Invoke(threadreset);

            

            // The counter is zeroed only together with disabling the timer, so the next
            // connection's elapsed time starts from 000:00:00.
            if (timerTime.Enabled)
            {
                timerTime.Enabled = false;
                refreshTimeControlCount = 0;
            }
            IsIVNRunning = false;
        }


        /// <summary>
        /// Looks for the network adapter up to three times and, if none is found, runs the bundled
        /// tapinstall for the OS bitness to remove and reinstall tap0901 from OemWin2k.inf, without
        /// checking again afterwards. It then scans the installed MSI products and succeeds on the
        /// first ProductName containing runtime - 14 and the matching x64 or x86 tag.
        /// </summary>
        private bool checkVCRuntime()
        {
            bool sysIs64Bit = Utils.GetSystemIs64Bit();
            NetworkInterface device = null;
            int repeatTimes = 0;
            for (repeatTimes = 0; repeatTimes < 3; repeatTimes++)
            {
                device = Utils.GetDeviceIface();
                if (device != null)
                {
                    break;
                }
            }
            if (device == null)
            {//TAP-Windows Adapter V9 not found
                string curpath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                if (sysIs64Bit)
                {
                    Utils.RunCmdWithoutResult(curpath + "\\tapinstall\\amd64\\tapinstall.exe", "remove \"" + curpath + "\\driver\\amd64\\OemWin2k.inf\" tap0901");
                    Utils.RunCmdWithoutResult(curpath + "\\tapinstall\\amd64\\tapinstall.exe", "install \"" + curpath + "\\driver\\amd64\\OemWin2k.inf\" tap0901");
                }
                else
                {
                    Utils.RunCmdWithoutResult(curpath + "\\tapinstall\\i386\\tapinstall.exe", "remove \"" + curpath + "\\driver\\i386\\OemWin2k.inf\" tap0901");
                    Utils.RunCmdWithoutResult(curpath + "\\tapinstall\\i386\\tapinstall.exe", "install \"" + curpath + "\\driver\\i386\\OemWin2k.inf\" tap0901");
                }
            }

            List<string> productNames = new List<string>();

            // MSI enumeration is indexed; a nonzero return, for example when there are no more
            // items, ends the scan.
            for (uint i = 0; ; i++)
            {
                StringBuilder productCode = new StringBuilder(39); // GUID + null character
                if (MsiInterop.MsiEnumProducts(i, productCode) != 0)
                    break;
                // dataSize goes in as the buffer capacity and comes back as the value's length;
                // products whose name lookup fails are skipped.
                UInt32 dataSize = 512;
                StringBuilder value = new StringBuilder((int)dataSize);
                uint ret = MsiInterop.MsiGetProductInfo(productCode.ToString(), "ProductName", value, ref dataSize);
                if (ret == 0)
                {
                    productNames.Add(value.ToString());
                    if (sysIs64Bit)
                    {
                        if (value.ToString().ToLower().Contains("runtime - 14") && value.ToString().ToLower().Contains("x64"))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (value.ToString().ToLower().Contains("runtime - 14") && value.ToString().ToLower().Contains("x86"))
                        {
                            return true;
                        }
                    }
                }
            }
            // No matching runtime was found: the user is told which architecture to install, the
            // download page opens, and the start is refused.
            if (sysIs64Bit)
            {
                System.Windows.Forms.MessageBox.Show("Please install VC 2015 Runtime package(x64).");
                System.Diagnostics.Process.Start("https://www.microsoft.com/en-us/download/details.aspx?id=48145");
                return false;
            }
            System.Windows.Forms.MessageBox.Show("Please install VC 2015 Runtime package(x86).");
            System.Diagnostics.Process.Start("https://www.microsoft.com/en-us/download/details.aspx?id=48145");
            return false;

        }

        /// <summary>
        /// True only when the process token is in the Administrators role, which under UAC means an
        /// elevated process; otherwise the user is told.
        /// </summary>
        private bool checkAdministrator()
        {
            bool isElevated = false;
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                if (!isElevated)
                {
                    MessageBox.Show("Adminstrative priviledge required.");
                }
            }
            return isElevated;
        }

        /// <summary>
        /// Windows 10 and later include the universal C runtime, so older versions pass only if its
        /// api-ms-win-crt DLL exists in either system folder.
        /// </summary>
        private bool checkCRuntime()
        {
            if (Environment.OSVersion.Version.Major >= 10)
            {
                return true;
            }

            string x86Path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) + "\\api-ms-win-crt-runtime-l1-1-0.dll";
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\api-ms-win-crt-runtime-l1-1-0.dll";

            if (File.Exists(x86Path) || File.Exists(systemPath))
            {
                return true;
            }
            MessageBox.Show("Please install Universal C Runtime package(KB2999226).");
            System.Diagnostics.Process.Start("https://support.microsoft.com/en-us/help/2999226/update-for-universal-c-runtime-in-windows");
            return false;
        }

        /// <summary>
        /// Started from panel1_Click with isStarting set and WaitCursor shown; each exit clears
        /// isStarting, either directly or through startConnect. The await resumes on the UI thread,
        /// so the dialogs and cursor changes below run there.
        /// </summary>
        private async void checkPlanStatus()
        {
            UserConfigurationInfo userConfigurationInfo = await Task.Run(() =>
            {
                return getCustomerInfo();
            });
            if (userConfigurationInfo != null)
            {

                this.Cursor = Cursors.Default;

                // A Forbidden reply ends the session: the connection stops, saved login info is
                // cleared, and the login form comes back to the front.
                if (userConfigurationInfo.PlanStatus == "Forbidden")
                {
                    MessageBox.Show("User session timeout, please login again");
                    isStarting = false;
                    Program.loginForm.setIsLogin(false);
                    Program.homeForm.StopIVN();
                    Program.homeForm.Hide();
                    Program.loginForm.ClearLoginInfo();
                    Program.loginForm.Show();
                    Program.frontForm = Program.loginForm;
                    return;
                }
                DeviceInfo deviceInfo = DeviceInfo.getDeviceInfo();
                if (userConfigurationInfo.PlanStatus.Equals("Normal"))
                {
                    // Another device, or an unnamed one, already uses the service. With one
                    // allowed device the user may continue or cancel; otherwise the start is
                    // refused when CurrentDeviceNum has reached MaxDeviceNum, so Max 2 with 2
                    // connected refuses.
                    if (userConfigurationInfo.ServiceInUse.Equals("true") && (userConfigurationInfo.DeviceIdentifier == null || !userConfigurationInfo.DeviceIdentifier.Equals(deviceInfo.DeviceIdentifier)))
                    {
                        if (userConfigurationInfo.MaxDeviceNum == 1)
                        {
                            String content = "";
                            if (userConfigurationInfo.DeviceName.Length != 0 || userConfigurationInfo.DeviceModel.Length != 0)
                            {
                                content = "Another device(" + userConfigurationInfo.DeviceModel + " " + userConfigurationInfo.DeviceName + ") is connected using this account. 'Continue' will disconnect the online device.";
                            }
                            else
                            {
                                content = "Another device is connected using this account. 'Continue' will disconnect the online device.";
                            }
                            FormContinueCancel dialog = FormContinueCancel.getDialog(content);
                            if (dialog.ShowDialog() == DialogResult.Cancel)
                            {
                                isStarting = false;
                                return;
                            }
                        }
                        else if (userConfigurationInfo.CurrentDeviceNum >= userConfigurationInfo.MaxDeviceNum)
                        {
                            MessageBox.Show("You have " + userConfigurationInfo.MaxDeviceNum.ToString() + " devices connected already, please stop one to continue.");
                            isStarting = false;

                            return;
                        }
                    }
                    // Cursor is already back to Default here; during the connection attempt,
                    // isStarting alone blocks further panel clicks.
                    startConnect();

                }
                else
                {
                    // NoPlan shows its message and goes on to the home proxy check; Expired
                    // returns after its message; any other status goes straight to the check.
                    isStarting = false;
                    if (userConfigurationInfo.PlanStatus.Equals("NoPlan"))
                    {
                        MessageBox.Show("There is no subscription plan. Please purchase a plan or try the free trial plan to continue.");
                    }
                    else if (userConfigurationInfo.PlanStatus.Equals("Expired")) { MessageBox.Show("Your subscription plan has expired.Please purchase a plan to continue."); return; }
                    // A result of -1 sets isHomeProxy and 0 shows the offline message; any other
                    // value clears isHomeProxy silently.
                    int isHomeProxyOnline = UserHttpManager.getInstance().getIsHomeProxyOnline(userConfigurationInfo, AppConstant.username, AppConstant.password);
                    if (isHomeProxyOnline == -1)
                    {
                        AppConstant.isHomeProxy = true;
                    }
                    else
                    {
                        AppConstant.isHomeProxy = false;
                    }
                    if (isHomeProxyOnline == 0)
                    {
                        MessageBox.Show("The corresponding home proxy is not online now, can not connect.");
                    }
                }
            }
            else
            {

                this.Cursor = Cursors.Default;
                isStarting = false;
                MessageBox.Show("Network error, please try again later.");

            }
        }
        /// <summary>
        /// Resets the flow counters for a new session, starts the wave animation and awaits
        /// StartIVN. Success starts the elapsed timer and sets IsIVNRunning; on failure it stops,
        /// showing the generic error if the manager reported stopped and the timeout message
        /// otherwise.
        /// </summary>
        private async void startConnect()
        {
            lock (flowLock)
            {
                baseFlow = 0;
                lastFlow = 0;
            }
            panel1.Draw(Color.FromArgb(20, 157, 216), Color.FromArgb(248, 159, 37), 2);
            if (await StartIVN())
            {
                panel1.DrawWaveComplete(true);
                if (!timerTime.Enabled)
                    timerTime.Enabled = true;
                IsIVNRunning = true;
            }
            else
            {
                panel1.DrawWaveComplete(false);
                StopIVN();
                if (ivnManager != null && ivnManager.IsIVNStopped)
                    MessageBox.Show("Error occured, Please try again later.");
                else
                    MessageBox.Show("Timeout connecting to server (or home proxy)! Please try again later.");
                panel1.ResetDraw(Color.FromArgb(20, 157, 216));
            }
            isStarting = false;
            this.Cursor = Cursors.Default;

        }
        /// <summary>
        /// Toggles the connection. Clicks are ignored while a start is pending or WaitCursor is
        /// shown. Starting checks the VC runtime (which may reinstall the adapter), then the C
        /// runtime, then administrator rights, stopping at the first failure; checkPlanStatus later
        /// restores the cursor.
        /// </summary>
        private void panel1_Click(object sender, EventArgs e)
        {
            if (isStarting)
            {
                return;
            }
            if (this.Cursor == Cursors.WaitCursor)
            {
                return;
            }
            this.Cursor = Cursors.WaitCursor;
            if (IsIVNRunning)
            {
                StopIVN();
            }
            else
            {
                if (!checkVCRuntime() || !checkCRuntime() || !checkAdministrator())
                {
                    this.Cursor = Cursors.Default;
                    return;
                }



                isStarting = true;
                checkPlanStatus();
                return;
            }
            this.Cursor = Cursors.Default;

        }

        private void lblPurchase_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            FormBuyPlan dialog = new FormBuyPlan();
            dialog.ShowDialog();
        }

        private void lblShare_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            FormReferral dialog = new FormReferral();
            // The code from the last successful getCustomerInfo; it stays empty until one has
            // succeeded.
            dialog.SetReferralCode(referral_code);
            dialog.ShowDialog();
        }

        private void FormHome_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview lets the form see Ctrl+L before the focused control; without a manager
            // yet, the log dialog opens empty.
            if (e.KeyData == (Keys.L | Keys.Control))
            {
                FormIVNLog dialog = new FormIVNLog();
                if (ivnManager != null)
                {
                    dialog.SetText(ivnManager.ReadIVNLog());
                }
                dialog.ShowDialog();
            }
        }
    }
}
