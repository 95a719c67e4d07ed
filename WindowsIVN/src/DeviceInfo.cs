/*
 * Builds the device description passed to the native library: machine name, a fixed model string,
 * OS version text and a persistent identifier. The identifier is read from guid.dat under the
 * local application data folder. If that file is missing or holds fewer than 10 characters, it is
 * taken from the MachineGuid registry value, first in the 32-bit view and then in the 64-bit view,
 * or else from a new random GUID, and then written back. Any exception is logged with file and
 * line and skips the rest of the lookup. Null fields end up as empty strings.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

namespace WindowsIVN
{

    class DeviceInfo
    {
        /// <summary>
        /// Filled only by getDeviceInfo; after that method returns, none of the four fields is
        /// null.
        /// </summary>
        public string DeviceIdentifier;
        public string DeviceName;
        public string DeviceModel;
        public string OsVersion;

        /// <summary>
        /// The folder is not created here; if it does not exist, creating guid.dat throws, and the
        /// identifier chosen below is kept for this run only.
        /// </summary>
        private static string loginPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "\\TalvaLin");

        public static DeviceInfo getDeviceInfo()
        {
            DeviceInfo di = new DeviceInfo();

            di.DeviceName = Environment.MachineName;
            di.DeviceModel = "Windows";
            di.OsVersion = Environment.OSVersion.VersionString;

            try
            {
                string path = loginPath + "\\guid.dat";
                if (File.Exists(path))
                {
                    //read from file
                    StreamReader sr = new StreamReader(path, System.Text.Encoding.ASCII);
                    // Read as raw ASCII text with no trimming, so whatever bytes the file holds
                    // become the identifier.
                    di.DeviceIdentifier = sr.ReadToEnd();
                    sr.Close();
                }

                // Content shorter than 10 characters counts the same as a missing file, so an
                // empty or truncated guid.dat is replaced.
                if (di.DeviceIdentifier == null || di.DeviceIdentifier.Length < 10)
                {
                    using(var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using(RegistryKey rk = key.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
                        {
                            if (rk != null && rk.GetValue("MachineGuid") != null)
                                di.DeviceIdentifier = rk.GetValue("MachineGuid").ToString();
                        }
                    }
                    // The 64-bit view is tried only when the 32-bit view yielded nothing.
                    if (di.DeviceIdentifier == null || di.DeviceIdentifier.Length == 0)
                    {
                        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey rk = key.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
                            {
                                if (rk != null && rk.GetValue("MachineGuid") != null)
                                    di.DeviceIdentifier = rk.GetValue("MachineGuid").ToString();
                            }
                        }
                    }

                    // The random GUID is the last fallback; it is written to the file below so
                    // later runs reuse it.
                    if (di.DeviceIdentifier == null || di.DeviceIdentifier.Length == 0)
                    {
                        di.DeviceIdentifier = Guid.NewGuid().ToString();
                    }

                    //write file
                    File.Create(path).Dispose();
                    FileStream writer = new FileStream(loginPath + "\\guid.dat", FileMode.Truncate, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(writer);
                    sw.Write(di.DeviceIdentifier);
                    sw.Close();
                    writer.Close();
                }
            }
            catch(Exception ex)
            {
                // A frame for the current method, built with file info, so the log line points
                // here when debug symbols are present.
                StackFrame sf = new StackFrame(true);
                Debug.WriteLine(sf.GetFileName() + ":" + sf.GetFileLineNumber() + " " + ex.Message);
            }
            // A failure part way through can leave any field unset; empty strings keep the later
            // native call from receiving null.
            if (di.DeviceIdentifier == null)
                di.DeviceIdentifier = "";
            if (di.DeviceName == null)
                di.DeviceName = "";
            if (di.DeviceModel == null)
                di.DeviceModel = "";
            if (di.OsVersion == null)
                di.OsVersion = "";

            return di;
        }
    }
}
