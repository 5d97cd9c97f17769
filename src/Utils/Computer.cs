using Microsoft.Win32;
using System;

namespace Paprika.Utils
{
    public class Computer
    {
        /// <summary>
        /// Returns null when neither registry view holds a MachineGuid.
        /// </summary>
        public static string GetMachineGuid()
        {
            string guid = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "");
            if (!string.IsNullOrEmpty(guid))
                return guid;

            // Proper way in .NET 4.0
            var g = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            var k = g.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k != null)
            {
                guid = (string)k.GetValue("MachineGuid", "");
                if (!string.IsNullOrEmpty(guid))
                    return guid;
            }
            return null;
        }

        /// <summary>
        /// Prefers the machine GUID. Otherwise it uses a GUID stored per user under HKCU, created
        /// and saved on the first call so later calls return the same value.
        /// </summary>
        public static string GetInstallUid()
        {
            // Try getting the Windows machine guid. No specs on this, but when it is blank it is using 
            // Mono and we want to create our own guid.
            var machineGuid = GetMachineGuid();
            if (machineGuid != null)
                return machineGuid;

            // On WINE or Mono we don't have Microsoft Crypto so create and save an app-specific GUID.
            const string key = @"HKEY_CURRENT_USER\SOFTWARE\Acme Software\Paprika Recipe Manager";
            string installUid = (string)Registry.GetValue(key, "InstallUid", "");
            if (!string.IsNullOrEmpty(installUid))
                return installUid;
            // Just create one now!
            installUid = Guid.NewGuid().ToString();
            Registry.SetValue(key, "InstallUid", installUid);
            return installUid;
        }
    }
}
