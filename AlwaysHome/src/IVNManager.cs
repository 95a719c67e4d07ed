/*
 * Launches a helper executable from the application's directory, collects its stdout and stderr
 * into a bounded in-memory log, and exchanges lines with it over a local named pipe. StartIVN
 * starts the process, then a pipe thread that accepts only a client whose process id matches the
 * launched helper. That thread sends one start line with credentials and server addresses, then
 * reads backtick-separated status lines and raises the traffic and command events. The three state
 * flags are shared across threads behind one lock. StopIVN asks the helper to stop, kills it if
 * still running, aborts the pipe thread and disposes the pipe, which is created once per instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AlwaysHome
{
    class IVNManager
    {
        /// <summary>
        /// Guards isIVNStart, isIVNStarted and isIVNStopped through their properties.
        /// </summary>
        object ivnStartedLock = new object();
        /// <summary>
        /// Created with the object and allowing one instance, so only one client can be connected
        /// at a time; StopIVN disposes it for good.
        /// </summary>
        NamedPipeServerStream pipeServer = new NamedPipeServerStream("ivnpipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Thread pipeThread = null;
        /// <summary>
        /// Appended to by the log thread and read by ReadIVNLog, both under ivnLogLock; trimmed to
        /// its last 501024 characters.
        /// </summary>
        string ivnLog = "";
        object ivnLogLock = new object();

        /// <summary>
        /// Set when the helper reports TUN-Start or NATT-Start; decides whether a closed pipe means
        /// restart or stopped.
        /// </summary>
        bool isIVNStarted = false;
        /// <summary>
        /// True while the pipe thread's read loop should keep running; StopIVN clears it.
        /// </summary>
        bool isIVNStart = false;
        /// <summary>
        /// Set only when the pipe closes or says "bye" before the tunnel was reported started.
        /// </summary>
        bool isIVNStopped = false;

        Process ivnProcess = null;

        /// <summary>
        /// Assigned by the pipe thread once the helper connects; StopIVN writes to it only while
        /// the pipe is connected.
        /// </summary>
        private StreamWriter ivn_sw = null;

        /// <summary>
        /// Receives the sum of the two comma-separated counts in a TUN-Traffic line.
        /// </summary>
        public delegate void IVNTrafficHandler(long flow);
        public delegate void IVNCommandHandler(string cmd);
        public event IVNTrafficHandler ivnTraffic;
        public event IVNCommandHandler ivnCommand;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);

        /// <summary>
        /// Compares the connected client's process id with the launched helper's; false when no
        /// helper was started or the id query fails.
        /// </summary>
        private bool IsPipeClientIVNProcess()
        {
            uint clientPid;
            if (ivnProcess == null)
                return false;
            if (!GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out clientPid))
                return false;
            return clientPid == (uint)ivnProcess.Id;
        }

        public Process getIVNProcess()
        {
            return ivnProcess;
        }
        
        /// <summary>
        /// Standard output and error are redirected so the log thread can read them; that thread is
        /// marked background so it never keeps the application running.
        /// </summary>
        private void StartIVNProcess()
        {
            // The helper ships beside the executable, whatever the working directory.
            string ivnPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsIVN.exe");
            ivnProcess = new Process();
            ivnProcess.StartInfo.FileName = ivnPath;
            ivnProcess.StartInfo.UseShellExecute = false;
            ivnProcess.StartInfo.CreateNoWindow = true;
            ivnProcess.StartInfo.RedirectStandardOutput = true;
            ivnProcess.StartInfo.RedirectStandardError = true;
            ivnProcess.Start();
            Thread logThread = new Thread(new ParameterizedThreadStart(ivnLogThreadFunc));
            logThread.IsBackground = true;
            logThread.Start(ivnProcess);
        }

        /// <summary>
        /// Alternates between stdout and stderr, one line each per pass, sleeping 500 ms on
        /// whichever stream has no line ready, so a quiet stream never holds up the other.
        /// </summary>
        private void ivnLogThreadFunc(object arg)
        {
            Process ivn_process = (Process)arg;
            // One read is kept pending on each stream; a completed read is replaced by a new one
            // before its line is used.
            System.Threading.Tasks.Task<string> outLine = ivn_process.StandardOutput.ReadLineAsync();
            System.Threading.Tasks.Task<string> errLine = ivn_process.StandardError.ReadLineAsync();

            // read all output
            while (true)
            {
                // A null result means the stream has ended, so from then on this branch just
                // sleeps on every pass.
                if (outLine.IsCompleted && outLine.Result != null)
                {
                    string line = outLine.Result;
                    outLine = ivn_process.StandardOutput.ReadLineAsync();
                    // Empty lines are read but not logged.
                    if (line.Length > 0)
                        lock (ivnLogLock)
                        {
                            ivnLog += ("Out: " + line + "\r\n");
                            // Keeps only the newest 501024 characters: at 501100 characters the
                            // first 76 are removed.
                            if (ivnLog.Length > 501024)
                            {
                                ivnLog = ivnLog.Remove(0, ivnLog.Length - 501024);
                            }
                        }
                }
                else
                {
                    Thread.Sleep(500);
                }

                if (errLine.IsCompleted && errLine.Result != null)
                {
                    string line = errLine.Result;
                    errLine = ivn_process.StandardError.ReadLineAsync();
                    if (line.Length > 0)
                        lock (ivnLogLock)
                        {
                            ivnLog += ("Err: " + line + "\r\n");
                            if (ivnLog.Length > 501024)
                            {
                                ivnLog = ivnLog.Remove(0, ivnLog.Length - 501024);
                            }
                        }
                }
                else
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Strings are immutable, so the returned value stays consistent while the log thread keeps
        /// appending.
        /// </summary>
        public string ReadIVNLog()
        {
            lock (ivnLogLock)
            {
                return ivnLog;
            }
        }

        public bool IsIVNProcessAlive()
        {
            return ivnProcess != null && !ivnProcess.HasExited;
        }

        /// <summary>
        /// The process must start before the pipe thread, because the client check compares against
        /// ivnProcess.
        /// </summary>
        public void StartIVN()
        {
            StartIVNProcess();

            ParameterizedThreadStart ts = new ParameterizedThreadStart(ivnPipeThread);
            pipeThread = new Thread(ts);
            pipeThread.Start(this);
        }

        /// <summary>
        /// With bForce true the "stop" request is skipped and the helper is killed at once. Needs
        /// StartIVN first, since ivnProcess is used without a null check.
        /// </summary>
        public void StopIVN(bool bForce)
        {
            isIVNStart = false;
            // Clearing isIVNStart first stops the read loop once it reads its next line; the 500
            // ms wait gives the helper time to exit before the kill check.
            if (!bForce && pipeServer.IsConnected)
            {
                try
                {
                    ivn_sw.WriteLine("stop");
                    ivn_sw.Flush();
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            if (!ivnProcess.HasExited)
            {
                try
                {
                    ivnProcess.Kill();
                }
                catch (Exception)
                {
                    StackFrame st = new StackFrame(true);
                }
            }

            try
            {
                // Abort is needed because the pipe thread may be blocked in WaitForConnection or
                // ReadLine and would not otherwise see IsIVNStart turn false. It comes before the
                // pipe is disposed, which would make that wait throw on the pipe thread.
                if (pipeThread.IsAlive)
                {
                    try
                    {
                        pipeThread.Abort();
                    }
                    catch (Exception)
                    {
                        StackFrame st = new StackFrame(true);
                    }
                }

                // Disconnect runs only for a connected pipe; all of this is inside a catch that
                // swallows any failure.
                if (pipeServer.IsConnected)
                    pipeServer.Disconnect();
                pipeServer.Dispose();
            }
            catch (Exception) { }
        }

        private void ivnPipeThread(object arg)
        {
            // A client that is not the launched helper is disconnected so the pipe can accept the
            // next connection.
            while (true)
            {
                pipeServer.WaitForConnection();
                if (IsPipeClientIVNProcess())
                    break;
                pipeServer.Disconnect();
            }

            StreamReader message_sr = new StreamReader(pipeServer);
            ivn_sw = new StreamWriter(pipeServer);

            // Current server first, then every other address: current "a" with server_ips a, b, c
            // gives "a,b,c". Entries equal to the current server are skipped.
            string peer_ips = AppConstant.current_use_server_ip;
            foreach (string ip in AppConstant.server_ips)
            {
                if (ip != AppConstant.current_use_server_ip)
                {
                    peer_ips += ",";
                    peer_ips += ip;
                }
            }
            // Space-separated start line: username, password, product version, peer list, current
            // server. The username and password are URI-escaped, so a space in them stays theirs.
            ivn_sw.WriteLine(Uri.EscapeDataString(AppConstant.username) + " " + Uri.EscapeDataString(AppConstant.password) + " " + Application.ProductVersion +  " " + peer_ips + " " + AppConstant.current_use_server_ip);
            ivn_sw.Flush();

            string line = null;
            // Set only after the start line is sent.
            isIVNStart = true;
            while (isIVNStart)
            {
                line = message_sr.ReadLine();
                // Null means the pipe closed. After a started tunnel, the home form is told to
                // restart and isIVNStopped stays false; otherwise the helper is marked stopped.
                if (line == null || line == "bye")
                {
                    if (isIVNStarted)
                    {
                        Program.homeForm.SetRestartEvent();
                        break;
                    }
                    isIVNStopped = true;
                    break;
                }
                else
                {
                    // The keyword is the second backtick field: "x`TUN-Traffic`100,200" raises
                    // ivnTraffic with 300. Lines with one field or an unknown keyword are ignored.
                    string[] parts = line.Split('`');
                    if (parts.Length > 1)
                    {
                        if (parts[1] == "TUN-Start" || parts[1] == "NATT-Start")
                        {
                            //此时隧道正式开启
                            IsIVNStarted = true;
                            continue;
                        }

                        if (parts[1] == "TUN-Traffic" && parts.Length > 2)
                        {
                            string[] flows = parts[2].Split(',');
                            if (flows.Length > 1)
                            {
                                long flow = Convert.ToInt64(flows[0]) + Convert.ToInt64(flows[1]);
                                // Events are raised on the pipe thread, not the UI thread.
                                ivnTraffic(flow);
                            }
                            continue;
                        }

                        if (parts[1] == "offline" || parts[1] == "restart")
                        {
                            // Passes "offline" or "restart" to subscribers unchanged.
                            ivnCommand(parts[1]);
                            continue;
                        }
                    }
                }
            }
            // Closing the reader also closes the pipe stream it wraps.
            message_sr.Close();
            IsIVNStart = false;
        }

        /// <summary>
        /// These three properties read and write the flags under ivnStartedLock so the pipe thread
        /// and callers see consistent values.
        /// </summary>
        public bool IsIVNStart 
        {
            get { lock (ivnStartedLock)
                {
                    return isIVNStart;
                }
            }
            set{ lock(ivnStartedLock)
                { isIVNStart = value; 
                } 
            }
        }

        public bool IsIVNStarted
        {
            get
            {
                lock (ivnStartedLock)
                {
                    return isIVNStarted;
                }
            }
            set
            {
                lock (ivnStartedLock)
                {
                    isIVNStarted = value;
                }
            }
        }

        public bool IsIVNStopped
        {
            get
            {
                lock (ivnStartedLock)
                {
                    return isIVNStopped;
                }
            }
            set
            {
                lock (ivnStartedLock)
                {
                    isIVNStopped = value;
                }
            }
        }
    }
}
