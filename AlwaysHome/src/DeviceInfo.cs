/*
 * Builds and caches one description of this machine: its name, OS version string, a fixed model
 * label and a persistent identifier. The identifier comes from guid.dat under local application
 * data when that file holds at least ten characters. Otherwise it is read from the registry's
 * MachineGuid, first through the 32-bit view and then the 64-bit view, or freshly generated. It is
 * then written back to guid.dat so later runs reuse it. Every string field ends up non-null.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;

namespace AlwaysHome
{
    class DeviceInfo
    {
        public string DeviceIdentifier;

        // 机器名
        public string DeviceName;

        // windows
        public string DeviceModel;

        // 系统版本
        public string OsVersion;

        private static string loginPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\TalvaLin";

        /// <summary>
        /// Filled on the first call, after which every call returns the same instance without
        /// rereading the file or registry; the check and the assignment are not locked.
        /// </summary>
        static private DeviceInfo singletonDeviceInfo = null;
        public static DeviceInfo getDeviceInfo()
        {
            if (DeviceInfo.singletonDeviceInfo != null)
            {
                return DeviceInfo.singletonDeviceInfo;
            }
            DeviceInfo info = new DeviceInfo();

            info.DeviceName = System.Environment.MachineName;
            info.DeviceModel = "Windows";
            info.OsVersion = System.Environment.OSVersion.VersionString;
            try
            {
                string filePath = loginPath + "\\" + "guid.dat";
                if (System.IO.File.Exists(filePath))
                {
                    StreamReader fs = new StreamReader(filePath, Encoding.ASCII);
                    info.DeviceIdentifier = fs.ReadToEnd();
                    fs.Close();
                }
                // A file shorter than ten characters, for example empty or cut short, counts as
                // missing, so the identifier is rebuilt and rewritten.
                if (info.DeviceIdentifier == null || info.DeviceIdentifier.Length < 10)
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                        {
                            if (key != null && key.GetValue("MachineGuid") != null)
                            {
                                info.DeviceIdentifier = key.GetValue("MachineGuid").ToString();
                            }
                        }
                    }
                    // An empty value from the 32-bit view also falls through to the 64-bit view.
                    if (info.DeviceIdentifier == null || info.DeviceIdentifier.Length == 0)
                    {
                        using (RegistryKey hklm2 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey key = hklm2.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                            {
                                if (key != null && key.GetValue("MachineGuid") != null)
                                {
                                    info.DeviceIdentifier = key.GetValue("MachineGuid").ToString();
                                }
                            }
                        }
                    }
                    

                    if (info.DeviceIdentifier == null || info.DeviceIdentifier.Length == 0)
                    {
                        // NewGuid().ToString() gives 36 characters, which passes the ten-character
                        // check on the next run once saved below.
                        info.DeviceIdentifier = Guid.NewGuid().ToString();
                    }

                    // Creating the file first makes sure it exists, because opening with
                    // FileMode.Truncate fails on a missing file. This fails if the TalvaLin folder
                    // does not exist, and the catch below then swallows the error.
                    System.IO.File.Create(filePath).Dispose();
                    // Truncate discards any older short content before the new identifier is
                    // written.
                    System.IO.FileStream FS = new System.IO.FileStream(loginPath + "\\guid.dat", System.IO.FileMode.Truncate, System.IO.FileAccess.Write);
                    StreamWriter sw = new StreamWriter(FS);
                    sw.Write(info.DeviceIdentifier);
                    sw.Close();
                    FS.Close();

                    
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            if (info.DeviceIdentifier == null)
            {
                info.DeviceIdentifier = "";
            }

            if (info.DeviceName == null)
            {
                info.DeviceName = "";
            }

            if (info.DeviceModel == null)
            {
                info.DeviceModel = "";
            }

            if (info.OsVersion == null)
            {
                info.OsVersion = "";
            }
            DeviceInfo.singletonDeviceInfo = info;
            return DeviceInfo.singletonDeviceInfo;
        }
    }
}
