using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalroTia.Resources.Helper
{
    /// <summary>
    /// 设备标识：设备型号和机器码
    /// </summary>
    public static class MachineCode
    {
        /// <summary>
        /// 设备型号：BIOS 中的厂商和型号，读不到时为 "PC"
        /// </summary>
        public static string GetDeviceModelString()
        {
            try
            {
                // The 64-bit view reads the real key even from a 32-bit process, whose registry
                // access would otherwise be redirected.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var bios = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                string manufacturer = bios?.GetValue("SystemManufacturer") as string ?? "";
                string product = bios?.GetValue("SystemProductName") as string ?? "";
                string model = $"{manufacturer} {product}".Trim();
                if (!string.IsNullOrWhiteSpace(model))
                {
                    return model;
                }
            }
            catch { }
            // Any exception, or empty manufacturer and product values, gives "PC".
            return "PC";
        }

        /// <summary>
        /// 机器码：系统 MachineGuid（读不到时用计算机名+用户名）的 MD5，32 位小写十六进制，同一台机器不变
        /// </summary>
        public static string GetMachineCodeString()
        {
            string? source = null;
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                source = cryptography?.GetValue("MachineGuid") as string;
            }
            catch { }

            if (string.IsNullOrWhiteSpace(source))
            {
                // This fallback includes the user name, so on such a machine the code differs per
                // account.
                source = $"{Environment.MachineName}\\{Environment.UserName}";
            }

            // MD5 gives 16 bytes. ToHexString turns them into 32 uppercase characters, which are
            // then lowercased.
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(source));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
