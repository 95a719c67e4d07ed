/*
 * Static helpers for a Windows client. They encrypt and decrypt strings with DES to and from
 * Base64 under a caller-supplied key, and query WMI for the processor address width. They also
 * find a virtual Ethernet adapter by its description, kill processes by name, and start an
 * external program, either just waiting for it or capturing its standard output. The methods share
 * no state except the Keys array, which both cipher methods use as the IV. Text from EncryptDES
 * therefore round-trips through DecryptDES only when both calls get the same key.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace AlwaysHome
{
    class Utils
    {
        /// <summary>
        /// Used as the IV by both EncryptDES and DecryptDES; the two must see the same bytes for a
        /// round trip to succeed.
        /// </summary>
        private static byte[] Keys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// 加密字符串
        /// </summary>
        /// <param name="encryptString">待加密的字符串</param>
        /// <param name="encryptKey">加密密钥,要求为8位</param>
        /// <returns>加密成功返回加密后的字符串，失败返回源串</returns>
        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // Only the first 8 characters of the key are used. A shorter key makes Substring
                // throw. Characters that encode to more than one UTF-8 byte give a key DES
                // rejects. Both cases end in the catch.
                byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock writes the padded last block. DES works on 8-byte blocks with
                // PKCS7 padding by default, so "abc" (3 bytes) becomes one 8-byte block and a
                // 12-character Base64 string.
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                return encryptString;
            }
        }

        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="decryptString">待解密的字符串</param>
        /// <param name="decryptKey">解密密钥,要求为8位,和加密密钥相同</param>
        /// <returns>解密成功返回解密后的字符串，失败返源串</returns>
        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                byte[] rgbKey = System.Text.Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                // Input that is not valid Base64 throws here, and a wrong key usually fails at
                // FlushFinalBlock on bad padding. Either way the catch hands back the input
                // unchanged, so the return value alone does not show whether decryption happened.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                MemoryStream memstream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(memstream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return System.Text.Encoding.UTF8.GetString(memstream.ToArray());
            }
            catch
            {
                return decryptString;
            }
        }

        /// <summary>
        /// 获取当前操作系统是32位or64位
        /// </summary>
        /// <returns>64位：true; 32位：false</returns>
        public static bool GetSystemIs64Bit()
        {
            // Stays empty if the query returns no rows, which makes the method return false.
            string addressWidth = String.Empty;
            ConnectionOptions options = new ConnectionOptions();
            ManagementScope scope = new ManagementScope("\\\\localhost", options);
            ObjectQuery query = new ObjectQuery("select AddressWidth from Win32_Processor");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            // With several processors each row overwrites the previous value, so the last row
            // decides the result.
            foreach (ManagementObject os in searcher.Get())
            {
                addressWidth = os["AddressWidth"].ToString();
            }
            if (addressWidth.ToLower().Contains("64"))
                return true;
            else
                return false;
        }

        /// <summary>
        /// 获取客户端网卡实际接口
        /// </summary>
        /// <returns>TAP-Windows 虚拟网卡接口，未找到返回null</returns>
        public static NetworkInterface GetDeviceIface()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    // Both substrings must appear in the description. The first Ethernet adapter
                    // that matches is returned, in the order GetAllNetworkInterfaces lists them.
                    if (adapter.Description.Contains("TAP-Win") && adapter.Description.Contains("Adapter"))
                    {
                        return adapter;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 关闭进程
        /// </summary>
        /// <param name="name">进程名</param>
        public static void KillProcess(string name)
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                // Exact, case-sensitive match against ProcessName, which carries no file
                // extension. Every matching process is killed, and an exception from Kill ends the
                // loop and reaches the caller.
                if (p.ProcessName.Equals(name))
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// 调用cmd 不获取结果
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
                // Blocks the calling thread until the program exits; nothing is redirected, so its
                // output is not captured.
                p.WaitForExit();
            }
            finally
            {
                // Close releases the Process resources whether Start succeeded or threw. Any
                // exception from Close is swallowed so it cannot replace one from Start.
                try { p.Close(); }
                catch (Exception) { new StackFrame(true); }
            }
        }


        /// <summary>
        /// 执行CMD命令，返回执行结果
        /// </summary>
        /// <param name="file">要执行的程序</param>
        /// <param name="command">命令参数</param>
        public static string RunCmd(string file, string command)
        {
            Process p = new Process();
            p.StartInfo.FileName = file;
            p.StartInfo.Arguments = " " + command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            try
            {
                p.Start();
                // Standard error is redirected, so it is drained asynchronously and discarded.
                // Otherwise a child writing a lot to stderr could fill that pipe and block while
                // this thread waits on stdout.
                p.BeginErrorReadLine();
                // Reading stdout to its end before WaitForExit lets the child finish writing;
                // waiting first could deadlock once the output pipe fills.
                string strRst = p.StandardOutput.ReadToEnd();  //输出流 执行结果
                p.WaitForExit();
                return strRst;
            }
            finally
            {
                try { p.Close(); }
                catch (Exception) { new StackFrame(true); }
            }
        }
    }
}
