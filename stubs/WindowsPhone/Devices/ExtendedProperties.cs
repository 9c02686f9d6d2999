// Stand-in of the phone's device and user properties (Microsoft.Phone.Info): values of this machine
// (its name, OS, memory, a 20-byte id hashed from the machine id, an ANID from user and machine).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            switch (propertyName) {
                case "DeviceManufacturer": return ReadFirst("/sys/class/dmi/id/sys_vendor") ?? "Unknown";
                case "DeviceName": return Environment.MachineName;
                case "DeviceHardwareVersion": return RuntimeInformation.OSArchitecture.ToString();
                case "DeviceFirmwareVersion": return RuntimeInformation.OSDescription;
                case "DeviceUniqueId": return SHA1.HashData(Encoding.UTF8.GetBytes(MachineId));
                case "ApplicationCurrentMemoryUsage": return Environment.WorkingSet;
                case "ApplicationPeakMemoryUsage": return Process.GetCurrentProcess().PeakWorkingSet64;
                case "DeviceTotalMemory": return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            }
            throw new ArgumentOutOfRangeException("propertyName", propertyName, "Unknown device property.");
        }

        internal static string MachineId
        {
            get { return ReadFirst("/etc/machine-id") ?? ReadFirst("/var/lib/dbus/machine-id") ?? Environment.MachineName; }
        }

        private static string ReadFirst(string path)
        {
            try {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            } catch (IOException) {
                return null;
            }
        }
    }

    public static class UserExtendedProperties
    {
        /// <summary>ANID: "A=" and 32 hex digits of this user on this machine, or null when no account is signed in.</summary>
        public static object GetValue(string propertyName)
        {
            if (propertyName != "ANID") {
                throw new ArgumentOutOfRangeException("propertyName", propertyName, "Unknown user property.");
            }
            if (!WindowsPhone.Host.Devices.SignedIn) {
                return null;
            }
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "@" + DeviceExtendedProperties.MachineId));
            return "A=" + Convert.ToHexString(hash, 0, 16) + "&E=000&W=1";
        }
    }
}
