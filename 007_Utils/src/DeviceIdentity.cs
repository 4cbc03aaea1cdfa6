/*
 * Builds a device identifier from five machine values: the registry MachineGuid, the SMBIOS UUID,
 * the BIOS serial, the baseboard serial and the MAC of the fastest active adapter.
 * GetStableDeviceId joins them with '|' in that fixed order, hashes the result with SHA-256 and
 * shapes the first 16 bytes into a Guid. Each reader turns a failure into an empty string, so a
 * missing source leaves an empty segment and the separators stay in place. GetDeviceDescription is
 * separate and builds a readable label from WMI and the machine name.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Utils
{
    /// <summary>
    /// Returns a deterministic ID that the same Windows install will always
    /// re-produce, regardless of login user or reboot.
    ///
    ///  1.  MachineGuid      – registry
    ///  2.  SMBIOS UUID      – Win32_ComputerSystemProduct.UUID
    ///  3.  BIOS serial      – Win32_BIOS.SerialNumber
    ///  4.  Baseboard serial – Win32_BaseBoard.SerialNumber
    ///  5.  Primary-NIC MAC  – highest-speed Up, non-loopback, non-tunnel
    ///
    /// The concatenation is SHA-256-hashed and formatted as an RFC-4122 style GUID.
    /// </summary>
    public static class DeviceIdentity
    {
        public static Guid GetStableDeviceId()
        {
            var sb = new StringBuilder();
            // Order and separators are part of the hashed text, so reordering these appends or
            // changing '|' changes the ID on every machine.
            sb.Append(GetMachineGuid());          // 1
            sb.Append('|').Append(GetSmBiosUuid());          // 2
            sb.Append('|').Append(GetBiosSerial());          // 3
            sb.Append('|').Append(GetBaseBoardSerial());     // 4
            sb.Append('|').Append(GetPrimaryMacAddress());   // 5

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // SHA-256 yields 32 bytes from the UTF-8 text; only the first 16 become the Guid.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));

                // RFC-4122 style GUID from first 16 bytes
                var bytes = new byte[16];
                Array.Copy(hash, bytes, 16);
                // Keeps the low nibble and forces the high nibble to 4, for example 0xA7 becomes
                // (0x07 | 0x40) = 0x47.
                bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);  // version nibble set to 4
                // Keeps the low six bits and sets the top two to binary 10, for example 0xF3
                // becomes (0x33 | 0x80) = 0xB3.
                bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);  // variant 2

                return new Guid(bytes);
            }
        }
        /// <summary>
        /// TryWmi returns an empty string on failure, so a blank or placeholder maker/model falls
        /// back to "OS | machine"; otherwise the result is "Vendor Model | OS | machine".
        /// </summary>
        public static string GetDeviceDescription()
        {
            // Get manufacturer/model info
            string manufacturer = TryWmi("Win32_ComputerSystem", "Manufacturer");
            string model = TryWmi("Win32_ComputerSystem", "Model");
            string os = TryWmi("Win32_OperatingSystem", "Caption");
            string pc = Environment.MachineName;

            // Smart format (avoids "System manufacturer System Product Name")
            string name = (manufacturer + " " + model).Trim();
            if (string.IsNullOrWhiteSpace(name) || name.Contains("System manufacturer") || name.Contains("System Product Name"))
                name = os + " | " + pc;
            else
                name = name + " | " + os + " | " + pc;
                return name;
        }
        public static string GetDeviceId()
        {
            return GetStableDeviceId().ToString();
        }

        // ---------- helpers ----------

        private static string GetMachineGuid()
        {
            // Most reliable under 64/32-bit apps
            string g = TryReadRegistry(RegistryView.Registry64,
                                       @"SOFTWARE\Microsoft\Cryptography",
                                       "MachineGuid");
            // Falls back to the 32-bit registry view when the 64-bit read gives null or blank.
            if (string.IsNullOrWhiteSpace(g))
                g = TryReadRegistry(RegistryView.Registry32,
                                    @"SOFTWARE\Microsoft\Cryptography",
                                    "MachineGuid");
            return g ?? string.Empty;
        }

        private static string TryReadRegistry(RegistryView view,
                                              string path,
                                              string name)
        {
            try
            {
                // OpenSubKey gives null for a missing key, so the ?. chain yields null; any thrown
                // error such as denied access also yields null.
                using (var baseKey = RegistryKey
                        .OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(path))
                    return key?.GetValue(name)?.ToString();
            }
            catch { return null; }
        }

        private static string GetSmBiosUuid() =>
            TryWmi("Win32_ComputerSystemProduct", "UUID");

        private static string GetBiosSerial() =>
            TryWmi("Win32_BIOS", "SerialNumber");

        private static string GetBaseBoardSerial() =>
            TryWmi("Win32_BaseBoard", "SerialNumber");

        /// <summary>First Up, non-loopback, non-tunnel NIC – choose fastest adapter.</summary>
        private static string GetPrimaryMacAddress()
        {
            try
            {
                // Only adapters that are Up and not loopback or tunnel are kept, ordered by
                // reported speed; with none left, FirstOrDefault gives null and the method returns
                // an empty string.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n =>
                        n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(n => n.Speed)
                    .FirstOrDefault();

                // PhysicalAddress.ToString gives the hex digits with no separators.
                return nic?.GetPhysicalAddress()?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Runs a WQL query and returns the first instance whose property is non-blank; no
        /// instances, all blank, or any error give an empty string.
        /// </summary>
        private static string TryWmi(string wmiClass, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(
                                  $"SELECT {prop} FROM {wmiClass}"))
                using (var col = s.Get())
                    foreach (ManagementBaseObject o in col)
                    {
                        string val = o.Properties[prop]?.Value?.ToString();
                        if (!string.IsNullOrWhiteSpace(val))
                            return val;
                    }
            }
            catch { }
            return string.Empty;
        }
    }
}
