/*
 * Bridges a virtual network adapter and a native library, under the control of a separate UI
 * process that talks over a local named pipe. Main reads credentials from the pipe, opens and
 * addresses the adapter, passes settings to the native library and then blocks in its run loop.
 * Packets read from the adapter go to the library through DOWN_NTFY_RecvTunPacket. Packets from
 * the library arrive through the TunWrite callback, wait in a locked queue and are written by the
 * same thread that reads. A polling thread relays library notifications to the pipe, where
 * "TUN-Start" starts the packet thread, and a command thread stops the process on "stop".
 */
using System;
using System.Net;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections;

namespace WindowsIVN
{
    class TunTap
    {
        /// <summary>
        /// Raw adapter handle from CreateFile; once wrapped by Tap at the end of initTun, all I/O
        /// goes through Tap.
        /// </summary>
        private static nint ptrTun = 0;
        private static NetworkInterface iface = null;
        private static string interfaceName = "tap";
        private static NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "ivnpipe",
            PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.None);

        /// <summary>
        /// AutoFlush writer on the pipe, used by UpReqProcessThread to forward notifications to the
        /// UI.
        /// </summary>
        private static StreamWriter ivn_sw = null;
        private static string first_host_ip = "";
        private static StreamReader ivn_sr = null;
        /// <summary>
        /// Holds byte[] packets. TunWrite enqueues and ReadPacketThread dequeues, both under a lock
        /// on the queue itself.
        /// </summary>
        private static Queue writeBufferQueue = null;
        /// <summary>
        /// Auto-reset, so several enqueues may yield one wake-up; the consumer therefore drains the
        /// whole queue each time.
        /// </summary>
        private static EventWaitHandle writeQueueEvent;
        private static object writeState = null;
        private static object readState = null;
        /// <summary>
        /// Signature the native library uses to hand an outgoing packet pointer and its length to
        /// TunWrite.
        /// </summary>
        unsafe public delegate void tunWriteDelegate(void* pData, Int32 len);
        /// <summary>
        /// Kept in a static field so the delegate stays alive while native code holds the function
        /// pointer given to it.
        /// </summary>
        private static tunWriteDelegate writeDelegate;
        private static AsyncCallback writeCallback;
        private static AsyncCallback readCallback;
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_ANY_ACCESS = 0;
        private const uint FILE_DEVICE_UNKNOWN = 0x22;

        private static FileStream Tap;
        /// <summary>
        /// Set by ReadDataCallback when an asynchronous read finishes; waited on by
        /// ReadPacketThread.
        /// </summary>
        private static EventWaitHandle readWaitObject;
        /// <summary>
        /// Set by WriteDataCallback, letting ReadPacketThread issue the next write only after the
        /// previous one completed.
        /// </summary>
        private static EventWaitHandle writeWaitObject;

        /// <summary>
        /// Written by ReadDataCallback before it sets readWaitObject; read only after the wait
        /// returns that handle.
        /// </summary>
        private static Int32 BytesRead;

        private const int FILE_ATTRIBUTE_SYSTEM = 0x4;
        private const int FILE_FLAG_OVERLAPPED = 0x40000000;

        // DLL imports

        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
        private static extern int GetBestInterface(uint DestAddr, out uint BestIfIndex);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern nint CreateFile(
                                         string filename,
                                         [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
                                         [MarshalAs(UnmanagedType.U4)] FileShare fileshare,
                                         Int32 securityattributes,
                                         [MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
                                         Int32 flags,
                                         nint template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl(
                                         nint hDevice,
                                         UInt32 dwIoControlCode,
                                         nint lpInBuffer,
                                         UInt32 nInBufferSize,
                                         nint lpOutBuffer,
                                         UInt32 nOutBufferSize,
                                         out Int32 lpBytesReturned,
                                         nint lpOverlapped);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(nint hd);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern UInt32 appX_Init();

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 appX_SetHostIp(string hostname, string ipaddresses);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void APP_Run();

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 appX_SetCloudMaintainUpgradeNtsfServerInfo(
            string pcCloud, string pcMaintain, string pcUpgrade, string pcNtsf);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 appX_SetAccountInfo(
            string pcAccount, string pcPassword,
            Byte bFromCountryCode, Byte bFromZoneIspCode,
            Byte bToCountryCode, Byte bServiceCode);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void appX_SetTunWriteCallback(tunWriteDelegate fp);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        unsafe private static extern Int32 UP_REQ_GetBroadcast(void* pbBroadcast);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private unsafe static extern Int32 DOWN_NTFY_RecvTunPacket(void* pbData, Int32 wDataLen);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void appX_SetAppVersion(string version);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void appX_SetDnsServerInfo(string dnsServerInfo);

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void appX_Stop();

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void appX_Cleanup();

        [DllImport("libivn.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void appX_SetDeviceInfo(string deviceIdentifier, string deviceName, string deviceModel, string osVersion);

        /// <summary>
        /// Connect with no timeout waits until the pipe server on this machine accepts. On failure
        /// Main exits without touching the adapter.
        /// </summary>
        public static bool connectPipeServer()
        {
            try
            {
                pipeClient.Connect();
            }
            catch (Exception exc)
            {
                System.Console.WriteLine(exc.Message);
                return false;
            }
            ivn_sw = new StreamWriter(pipeClient);
            // AutoFlush sends each notification line to the UI as soon as it is written.
            ivn_sw.AutoFlush = true;
            return true;
        }

        [STAThread]
        unsafe static void Main(string[] args)
        {
            if (!connectPipeServer())
            {
                return;
            }
            ivn_sr = new StreamReader(pipeClient);
            // The first line must hold exactly five space-separated fields: user, password (both
            // URI-escaped), version, comma-separated host IPs, first host IP. Any other count
            // leaves them all empty and the password check below ends the process.
            string[] words = ivn_sr.ReadLine().Split(' ');
            string username = "", userpasswd = "", app_version = "", host_ips = "";
            if (words.Length == 5)
            {
                username = Uri.UnescapeDataString(words[0]);
                userpasswd = Uri.UnescapeDataString(words[1]);
                app_version = words[2];
                host_ips = words[3];
                first_host_ip = words[4];
            }
            string[] dns_servers = host_ips.Split(',');
            
            if (username.Length == 0 || userpasswd.Length == 0)
            {
                Debug.WriteLine("username or password is null");
                return;
            }

            Debug.WriteLine("end connect pipe, host ip: " +  first_host_ip);

            // The handler only logs; nothing is reinitialised after a resume.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            // The adapter is opened before the wait handles exist, but packet I/O starts only
            // later, when "TUN-Start" arrives.
            initTun();

            // The two state objects are passed to BeginRead and BeginWrite and never examined.
            readState = 0;
            readWaitObject = new EventWaitHandle(false, EventResetMode.AutoReset);

            writeState = 0;
            writeWaitObject = new EventWaitHandle(false, EventResetMode.AutoReset);
            readCallback = new AsyncCallback(ReadDataCallback);
            writeCallback = new AsyncCallback(WriteDataCallback);

            writeQueueEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            // The queue must exist before TunWrite is registered below, because TunWrite locks on
            // it.
            writeBufferQueue = new Queue();

            appX_SetAppVersion(app_version);
            appX_SetAccountInfo(username, userpasswd, 86, 0, 1, 0);
            DeviceInfo di = DeviceInfo.getDeviceInfo();
            appX_SetDeviceInfo(di.DeviceIdentifier, di.DeviceName, di.DeviceModel, di.OsVersion);

            // Chooses DNS servers from the adapter that most of the host IPs route through; an
            // empty string results if none is found.
            string dns_info = GetBestInterfaceDns(dns_servers);
            
            System.Diagnostics.Debug.WriteLine(dns_info);
            appX_SetDnsServerInfo(dns_info);

            writeDelegate = TunWrite;
            appX_SetTunWriteCallback(writeDelegate);
            appX_SetCloudMaintainUpgradeNtsfServerInfo(
                "203.0.113.10,0,40010",
                "203.0.113.10",
                "203.0.113.10",
                "203.0.113.10,30000,30010");
            System.Console.WriteLine("host_ips: " + host_ips);
            System.Console.WriteLine("firstIp:" + first_host_ip);
            appX_SetHostIp("www.talvalin.example", host_ips);

            
            // Called after every setter above, so the library starts with account, device, DNS,
            // server and host settings in place.
            appX_Init();

            Thread upReqProcessThread = new Thread(new ThreadStart(UpReqProcessThread));
            upReqProcessThread.Start();

            Thread commandFromUIProcessThread = new Thread(new ThreadStart(CommandFromUIProcessThread));
            commandFromUIProcessThread.Start();

            Console.WriteLine("windows ivn run");
            try
            {
                // Blocks for the life of the library's run loop; any exception from it is
                // swallowed and only the exit message follows.
                APP_Run();
            }
            catch
            {
                
            }
            Console.WriteLine("exit ivn");
        }

        private static void initTun()
        {
            // Picks the first Ethernet adapter whose description matches; its Id forms the device
            // path opened below.
            iface = GetDeviceIface();
            interfaceName = iface.Name;

            bool connected = false;
            // Up to five attempts, 200 ms apart, each opening the device and sending two control
            // requests until the adapter reports Up.
            for (int i = 0; i < 5; i++)
            {
                // Opened with FILE_FLAG_OVERLAPPED, which the asynchronous FileStream built from
                // this handle requires.
                ptrTun = CreateFile("\\\\.\\Global\\" + iface.Id.ToString() + ".tap",
                  FileAccess.ReadWrite, FileShare.ReadWrite,
                  0, FileMode.Open, FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_SYSTEM,
                  0);

                int len;
                nint ptrMediaStatus = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(ptrMediaStatus, 1);
                // Sends control request 6 (code 0x220018 via TAP_CONTROL_CODE) with a 4-byte
                // buffer holding 1, reusing the buffer for output.
                DeviceIoControl(ptrTun, TAP_CONTROL_CODE(6, METHOD_BUFFERED), ptrMediaStatus, 4, ptrMediaStatus, 4, out len, 0);
                Marshal.FreeHGlobal(ptrMediaStatus);

                nint ptrip = System.Runtime.InteropServices.Marshal.AllocHGlobal(3 * 4);
                IPAddress addr_tap_ip = IPAddress.Parse("172.29.143.147");
                Int32 addr_tap_ip_n = BitConverter.ToInt32(addr_tap_ip.GetAddressBytes(), 0);
                Marshal.WriteInt32(ptrip, 0, addr_tap_ip_n);
                Marshal.WriteInt32(ptrip, 4, addr_tap_ip_n & 0xffffff);
                Marshal.WriteInt32(ptrip, 8, 0xffffff);
                // Sends request 10 (code 0x220028) with the 12-byte block of address, network and
                // mask.
                DeviceIoControl(ptrTun, TAP_CONTROL_CODE(10, METHOD_BUFFERED), ptrip, 3 * 4, ptrip, 3 * 4, out len, 0);
                Marshal.FreeHGlobal(ptrip);

                // Queried again after the requests so the Up check sees the adapter's current
                // status.
                NetworkInterface iface_new = GetDeviceIface();
                if (iface_new != null && iface_new.OperationalStatus == OperationalStatus.Up)
                {
                    connected = true;
                    System.Diagnostics.Debug.WriteLine("tun connect!");
                    break;
                }
                System.Diagnostics.Debug.WriteLine("tun not connect!");
                // The handle of a failed attempt is closed before the next one; the fifth is kept
                // for the FileStream below.
                if (i < 4)
                {
                    CloseHandle(ptrTun);
                }
                Thread.Sleep(200);
            }

            // Double quotes are removed from the adapter name so it cannot close the quoted netsh
            // argument early.
            string args = "interface ip set address name=\"" + interfaceName.Replace("\"", "") + "\" static 172.29.143.147 255.255.255.0 store=active";
            RunCmdWithoutResult("netsh.exe", args);
            args = " delete 0.0.0.0 mask 128.0.0.0";
            RunCmdWithoutResult("route.exe", args);
            args = " delete 128.0.0.0 mask 128.0.0.0";
            RunCmdWithoutResult("route.exe", args);

            // isAsync is true to match the overlapped handle; the 1500-byte buffer matches the
            // packet size used everywhere else.
            Tap = new System.IO.FileStream(ptrTun, System.IO.FileAccess.ReadWrite, true, 1500, true);
        }

        private static void CloseTun()
        {
            CloseHandle(ptrTun);
        }

        /// <summary>
        /// Started from the notification thread on "TUN-Start"; each such notification starts
        /// another read thread.
        /// </summary>
        private static void StartTun()
        {
            Thread readThread = new Thread(new ThreadStart(ReadPacketThread));
            readThread.Start();
        }

        private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            Console.WriteLine(sender);
            Console.WriteLine(e);
            if (e.Mode == PowerModes.Resume)
            {
                Console.WriteLine("Resume");
            }
        }

        /// <summary>
        /// Runs all adapter I/O on one thread. It keeps at most one read pending, waits on either
        /// read completion or the write-queue signal, and performs queued writes one at a time in
        /// queue order.
        /// </summary>
        unsafe public static void ReadPacketThread()
        {
            byte[] packetBuffer = new byte[1500];
            bool readPending = false;
            EventWaitHandle[] waitObjectsArray = new EventWaitHandle[2];
            waitObjectsArray[0] = readWaitObject;
            waitObjectsArray[1] = writeQueueEvent;
            while (true)
            {
                // Initiate the read operation if there isn't already one pending
                if (!readPending)
                {
                    try
                    {
                        // If BeginRead throws, readPending stays false and the loop tries again at
                        // once.
                        Tap.BeginRead(packetBuffer, 0, 1500, readCallback, readState);
                    }
                    catch
                    {
                        continue;
                    }
                    readPending = true;
                }

                // Wait for the read to complete or for packets to be queued for writing
                int waitIndex = WaitHandle.WaitAny(waitObjectsArray);
                // Index 0 is readWaitObject; BytesRead was set by ReadDataCallback before the
                // signal.
                if (waitIndex == 0)
                {
                    // waitIndex == 0 == readWaitObject, the read operation has completed                    
                    if (BytesRead > 0 && BytesRead <= 1500)
                    {
                        byte test = packetBuffer[0];
                        // The high nibble of an IP packet's first byte is its version, so only
                        // version 4 packets reach the library; others are dropped.
                        if (((test & 0xf0) >> 4) == 4)
                        {
                            // Pins the buffer so the native call gets a stable pointer; the data
                            // is not used by this code after the call returns.
                            fixed (void* pPacket = packetBuffer)
                            {
                                DOWN_NTFY_RecvTunPacket(pPacket, BytesRead);
                            }
                        }                        
                    }
                    else
                    {
                        if (BytesRead > 1500)
                        {
                            System.Console.WriteLine("BytesRead:" + BytesRead.ToString());
                        }
                        else
                        {
                            System.Console.WriteLine("BytesRead == 0");
                        }
                    }
                    // Clearing the flag makes the next loop pass issue a fresh read into the same
                    // buffer.
                    readPending = false;
                }
                if (waitIndex == 1)
                {
                    // waitIndex == 1 == writeQueueEvent, packets are queued for writing
                    while (true)
                    {
                        byte[] buffer = null;
                        lock(writeBufferQueue)
                        {
                            if (writeBufferQueue.Count > 0)
                            {
                                buffer = (byte[])writeBufferQueue.Dequeue();
                            }
                        }
                        if (buffer == null)
                        {
                            break;
                        }
                        try
                        {
                            // Each write is awaited before the next dequeue, so packets go to the
                            // adapter in the order TunWrite queued them.
                            Tap.BeginWrite(buffer, 0, buffer.Length, writeCallback, writeState);

                            // wait for notification
                            if (writeWaitObject.WaitOne() == false)
                            {
                                System.Console.WriteLine("writeWaitObject.WaitOne timeout, tun card blocked, exit!");
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                            }
                        }
                        catch (Exception exc)
                        {
                            System.Console.WriteLine("BeginWrite");
                            System.Console.WriteLine(exc);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Called by the native library with an outgoing packet. The bytes are copied into a
        /// managed array so the queued packet does not depend on the native buffer. Packets over
        /// 1500 bytes are logged and dropped.
        /// </summary>
        unsafe public static void TunWrite(void* pData, int len)
        {
            if (len > 1500)
            {
                System.Console.WriteLine("TunWrite:" + len.ToString());
                return;
            }
            try
            {
                byte[] buffer = new byte[len];
                using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)pData, len))
                {
                    stream.Read(buffer, 0, len);
                }

                lock (writeBufferQueue)
                {
                    // The event is set inside the lock, after the enqueue, so the consumer never
                    // wakes before the packet is visible.
                    writeBufferQueue.Enqueue(buffer);                    
                    writeQueueEvent.Set();
                }
            }
            catch (Exception exc)
            {
                System.Console.WriteLine("TunWrite");
                System.Console.WriteLine(exc);
            }
        }
        
        /// <summary>
        /// Completes the pending write and releases ReadPacketThread; any failure kills the whole
        /// process.
        /// </summary>
        public static void WriteDataCallback(IAsyncResult asyncResult)
        {
            try
            {
                Tap.EndWrite(asyncResult);
                Tap.Flush();                
                writeWaitObject.Set();
            }
            catch (Exception exc)
            {
                System.Console.WriteLine(exc.Message);
                System.Console.WriteLine("WriteData");
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }        

        public static UInt32 IpToUint(IPAddress ipAddress)
        {
            string[] parts = ipAddress.ToString().Split('.');
            UInt32 num = UInt32.Parse(parts[3]) << 24;
            num += UInt32.Parse(parts[2]) << 16;
            num += UInt32.Parse(parts[1]) << 8;
            num += UInt32.Parse(parts[0]);
            return num;
        }

        /// <summary>
        /// Returns the Win32 result, 0 on success, with the index of the interface that would route
        /// to destAddr.
        /// </summary>
        public static Int32 GetBestInterface(IPAddress destAddr, out UInt32 bestIfIndex)
        {
            return GetBestInterface(IpToUint(destAddr), out bestIfIndex);
        }

        /// <summary>
        /// Maps each host IP to its best interface index, with 99999 when the lookup fails, and
        /// takes the most frequent index. For indexes 12, 12, 7 the group for 12 comes first; on a
        /// tie the index seen first wins, as grouping and sorting keep order. It returns the IPv4
        /// DNS addresses of that interface, comma-joined, or an empty string.
        /// </summary>
        private static string GetBestInterfaceDns(string[] servers)
        {
            uint[] found = new uint[servers.Length];

            for (int i = 0; i < servers.Length; i++)
            {
                IPAddress test_ip = IPAddress.Parse(servers[i]);

                UInt32 index = 0;
                int sel_return_int = GetBestInterface(test_ip, out index);
                if (sel_return_int != 0)
                    found[i] = 99999;
                else
                    found[i] = index;
            }
            var groups = from n in found
                         group n by n into g
                         orderby g.Count() descending
                         select g;
            var firstGroup = groups.First();

            try {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface n in networkInterfaces)
                {
                    IPInterfaceProperties properties = n.GetIPProperties();
                    // Adapters without IPv4 are passed over, since GetIPv4Properties throws for them.
                    if (n.Supports(NetworkInterfaceComponent.IPv4) && properties.GetIPv4Properties().Index == firstGroup.First() && properties.DnsAddresses.Count > 0)
                    {
                        string dns_info = "";
                        for (int i = 0; i < properties.DnsAddresses.Count; i++)
                        {
                            if (properties.DnsAddresses[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (dns_info.Length > 0)
                                    dns_info += ",";
                                dns_info += properties.DnsAddresses[i].ToString();
                            }
                        }
                        return dns_info;
                    }
                }
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc.Message);
                return "";
            }
            return "";
        }

        /// <summary>
        /// Returns the first Ethernet-type interface whose description contains both substrings, or
        /// null if none does.
        /// </summary>
        private static NetworkInterface GetDeviceIface()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < interfaces.Length; i++)
            {
                NetworkInterface inter = interfaces[i];
                if (inter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    System.Diagnostics.Debug.WriteLine(inter.Name + "----" + inter.Description + "----" + inter.Id);
                    if (inter.Description.Contains("TAP-Win") && inter.Description.Contains("Adapter"))
                    {
                        return inter;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Packs an I/O control code: device type in bits 16 and up, access in bits 14-15, function
        /// in bits 2-13 and method in bits 0-1.
        /// </summary>
        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        private static uint TAP_CONTROL_CODE(uint request, uint method)
        {
            return CTL_CODE(FILE_DEVICE_UNKNOWN, request, method, FILE_ANY_ACCESS);
        }        

        /// <summary>
        /// The signal in finally lets ReadPacketThread learn of a completed read; EndRead failure
        /// kills the process.
        /// </summary>
        public static void ReadDataCallback(IAsyncResult asyncResult)
        {
            try
            {                
                BytesRead = Tap.EndRead(asyncResult);
            }
            catch(Exception exc)
            {
                System.Console.WriteLine("ReadDataCallback");
                System.Console.WriteLine(exc);
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            finally
            {
                readWaitObject.Set();
            }
        }

        /// <summary>
        /// Reads UI commands line by line until the pipe closes (ReadLine returns null) or a read
        /// throws. Only "stop" acts: it stops the library, waits 250 ms, cleans up and kills the
        /// process; other lines are only echoed.
        /// </summary>
        public static void CommandFromUIProcessThread()
        {
            while(true)
            {
                try
                {
                    string command = ivn_sr.ReadLine();
                    if (command == null)
                    {
                        break;
                    }
                    Console.WriteLine(command);
                    if (command == "stop")
                    {
                        appX_Stop();
                        System.Threading.Thread.Sleep(250);
                        appX_Cleanup();
                        Process.GetCurrentProcess().Kill();
                        break;
                    }
                }
                catch
                {
                    break;
                }
                
            }
        }

        /// <summary>
        /// Polls the library for notifications. A positive length means a message is in the buffer,
        /// and the loop polls again at once; otherwise it sleeps 100 ms.
        /// </summary>
        unsafe public static void UpReqProcessThread()
        {
            UInt16 buffer_size = 2048;
            byte[] buf = new byte[buffer_size];
            while (true)
            {
                fixed (void* pbuf = buf)
                {
                    Int32 len = UP_REQ_GetBroadcast(pbuf);
                    if (len > 0)
                    {
                        Int32 real_len = 0;
                        // The text ends at the first zero byte; if the buffer holds none, real_len
                        // stays 0 and the message is empty.
                        for (int i = 0; i < buffer_size; i++)
                        {
                            if (buf[i] == 0)
                            {
                                real_len = i;
                                break;
                            }
                        }
                        string notifyString = Encoding.ASCII.GetString(buf, 0, real_len);
                        // Fields are separated by backticks and the second one is the notification
                        // ID, so "a`TUN-Start`b" gives "TUN-Start". Messages with fewer than two
                        // fields are not forwarded.
                        string[] tokens = notifyString.Split('`');
                        if (tokens.Length > 1)
                        {
                            string notifyId = tokens[1];
                            if (notifyId == "TUN-Start")
                            {
                                Debug.WriteLine("StartIVN");
                                StartTun();
                            }
                            else if (notifyId == "NATT-Start")
                            {

                            }
                            try
                            {
                                // Every message with an ID is forwarded whole to the UI; a failed
                                // write kills the process.
                                ivn_sw.WriteLine(notifyString);
                            }
                            catch(Exception exc)
                            {
                                System.Console.WriteLine(exc.Message);
                                System.Console.WriteLine("notifyString:" + notifyString);
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                            }
                        }
                        continue;
                    }
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Starts a program with no shell and no window, waits for it to exit and ignores its
        /// output and exit code. A failure to start propagates to the caller after Close runs.
        /// </summary>
        public static void RunCmdWithoutResult(string file, string command)
        {
            Process p = new Process();
            p.StartInfo.FileName = file;
            p.StartInfo.Arguments = " " + command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = false;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.RedirectStandardError = false;
            p.StartInfo.CreateNoWindow = true;
            try
            {
                p.Start();
                p.WaitForExit();
            }
            finally
            {
                try
                {
                    p.Close();
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
