/*
 * Starts the application as a single copy: if another process with the same name is running, its
 * window is restored and brought forward and this process ends. Otherwise the login, home and
 * update forms are each created once and stored in static fields that other code reaches, such as
 * the pipe thread calling homeForm. The home form runs as the main form when a saved cookie and
 * CSRF token are both non-empty; otherwise the login form does. frontForm records which of the two
 * is in front.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;//dll导入函数声明时会用到

namespace AlwaysHome
{
    static class Program
    {
        public static FormLogin loginForm;
        public static FormHome homeForm;
        public static Form frontForm;

        public static FormUpdate updateForm;

        public const int WM_USER = 0x0400;
        /// <summary>
        /// Custom message id: 0x0400 + 101 = 1125.
        /// </summary>
        public const int WM_SHOWWINDOW = WM_USER + 101; //自定义消息

        //导入dll函数SendMessage
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        const int SW_SHOWNORMAL = 0x01;
        const int SW_RESTORE = 9;

        [DllImport("User32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("User32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);  //判断是否被最小化

        [DllImport("User32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ShowWindow(IntPtr hWnd, int cmdShow);  //SW_RESTORE


        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Matching is by process name only, so any running process with this executable's name
            // counts as another copy.
            foreach (Process process in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                if (process.Id != Process.GetCurrentProcess().Id)
                {
                    // A minimized window is restored first so it is visible once brought to the
                    // foreground.
                    if (IsIconic(process.MainWindowHandle))
                    {
                        ShowWindow(process.MainWindowHandle, SW_RESTORE);
                    }
                    SetForegroundWindow(process.MainWindowHandle);
                    // Ends this process immediately, before any form or message loop is created.
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }
 
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            loginForm = new FormLogin();
            homeForm = new FormHome();
            // All three forms are created before either start path runs.
            updateForm = new FormUpdate();
            if (AppConstant.COOKIE.Length > 0 && AppConstant.CSRFTOKEN.Length > 0)
            {
                // The login step is skipped here, so the login form is marked as logged in.
                loginForm.setIsLogin(true);

                homeForm.Show();
                frontForm = homeForm;
                Application.Run(homeForm);
            }
            else
            {
                frontForm = loginForm;
                Application.Run(loginForm);
            }
        }
    }
}
