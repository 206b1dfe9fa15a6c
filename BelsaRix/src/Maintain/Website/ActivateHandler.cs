/*
 * Issues and checks a machine-bound license stored under the Licenses folder of the application
 * base directory. The machine is identified by its processor id, read through WMI or rebuilt from
 * /proc/cpuinfo. ClientCodeFile writes a prefixed MD5 of that id, CreateLicenseFile hashes a
 * client code once more into a license file, and CheckLicense compares the stored license with the
 * id hashed twice. Both files are stored with every byte inverted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;

using BelsaRix.Utils;

namespace BelsaRix.Maintain.Website
{
    public class ActivateHandler
    {
        public const string LICENSE = "License";
        public const string RENVIRA_CLIENT = "RenviraClient.dat";
        public const string RENVIRA_LICENSE = "RenviraLicense.dat";

        private const string RENVIRA_CODE = "SylaraDeviceManage";
        private const string LICENSE_DIR = "\\Licenses";

        private string _localAppDataDir = null;

        public ActivateHandler()
        {
            _localAppDataDir = AppDomain.CurrentDomain.BaseDirectory + LICENSE_DIR;
            if (!Directory.Exists(_localAppDataDir))
                Directory.CreateDirectory(_localAppDataDir);
        }

        public string LicenseDir
        {
            get
            {
                return _localAppDataDir;
            }
        }

        public string LicenseFile
        {
            get
            {
                return _localAppDataDir + "\\" + RENVIRA_LICENSE;
            }
        }

        /// <summary>
        /// This getter has side effects: each read deletes and rewrites the client code file for
        /// the current machine, then returns its path.
        /// </summary>
        public string ClientCodeFile
        {
            get
            {
                string clientFile = _localAppDataDir + "\\" + RENVIRA_CLIENT;
                if (File.Exists(clientFile))
                    File.Delete(clientFile);
                Write(Encrypt(TerminalId), clientFile);
                return clientFile;
            }
        }

        public bool CheckLicense()
        {
            string licenseKey = Read(LicenseFile);
            // This matches only a license made by CreateLicenseFile from this machine's client
            // code, because that license equals Encrypt(Encrypt(id)). A missing license file reads
            // as null and fails the comparison.
            string encrypKey = Encrypt(Encrypt(TerminalId));
            return licenseKey == encrypKey;
        }

        public bool CreateLicenseFile(string clienCodeFile, string licenseFile)
        {
            string deviceCode = Read(clienCodeFile);
            string licenseKey = Encrypt(deviceCode);
            if (File.Exists(licenseFile))
                File.Delete(licenseFile);
            return Write(licenseKey, licenseFile);
        }

        /// <summary>
        /// Returns false for a null or blank key, or when opening or writing the file throws.
        /// FileMode.Create replaces any existing file.
        /// </summary>
        private bool Write(string key, string filePath)
        {
            if (key != null && key.Trim() != string.Empty)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(key);
                List<byte> byteList = new List<byte>();
                foreach (byte b in bytes)
                {
                    // Each byte is inverted, so 0x41 becomes 0xBE. Read applies the same
                    // inversion, which restores the original text.
                    byteList.Add((byte)(~b));
                }
                try
                {
                    using (Stream stream = File.Open(filePath, FileMode.Create))
                    {
                        stream.Write(byteList.ToArray(), 0, byteList.Count);
                    }
                    return true;
                }
                catch { }
            }
            return false;
        }

        private string Read(string file)
        {
            string str = null;
            if (File.Exists(file))
            {
                byte[] bytes = File.ReadAllBytes(file);
                List<byte> byteList = new List<byte>();
                foreach (byte b in bytes)
                {
                    byteList.Add((byte)(~b));
                }
                str = Encoding.UTF8.GetString(byteList.ToArray());
            }
            return str;
        }

        private string Encrypt(string code)
        {
            return Utils.Encrypt.MD5(RENVIRA_CODE + code);
        }

        private string TerminalId
        {
            get
            {
                return CpuId;
            }
        }

        private string CpuId
        {
            get
            {
                // WMI is tried first. When it yields null the /proc/cpuinfo rebuild is used, and
                // if both fail the id is null.
                return GetTerminalInfo("Win32_Processor", "ProcessorId") ?? ProcCpuId();
            }
        }

        /// <summary>
        /// Mono has no WMI: the same ProcessorId, CPUID leaf 1's EDX (feature flags) then EAX
        /// (family, model, stepping) in hex, rebuilt from /proc/cpuinfo; null where it is missing.
        /// </summary>
        private static string ProcCpuId()
        {
            try
            {
                // Only the first processor block is read, meaning the lines up to the first blank
                // line. For a key that repeats, the first value wins.
                var cpu = File.ReadLines("/proc/cpuinfo").TakeWhile(l => l.Trim().Length > 0).Where(l => l.Contains(":"))
                    .GroupBy(l => l.Split(':')[0].Trim()).ToDictionary(g => g.Key, g => g.First().Split(':')[1].Trim());
                int family = int.Parse(cpu["cpu family"]), model = int.Parse(cpu["model"]), stepping = int.Parse(cpu["stepping"]);
                // Bits 0-3 hold the stepping, 4-7 the low model bits, 8-11 the family capped at
                // 15, 16 and up the high model bits, and 20 and up the family above 15. For
                // example, family 6, model 158, stepping 10 gives 0x000906EA.
                int eax = stepping | (model & 0xF) << 4 | Math.Min(family, 0xF) << 8 | (model >> 4) << 16 | Math.Max(family - 0xF, 0) << 20;
                string[] edxFlags = "fpu vme de pse tsc msr pae mce cx8 apic - sep mtrr pge mca cmov pat pse36 pn clflush - dts acpi mmx fxsr sse sse2 ss ht tm ia64 pbe".Split(' ');
                string[] flags = cpu["flags"].Split(' ');
                uint edx = 0;
                // Bit i of EDX is set when the name at position i of the table appears among the
                // flags, so the 32 names must stay in bit order.
                for (int i = 0; i < 32; i++)
                    if (flags.Contains(edxFlags[i])) edx |= 1u << i;
                return edx.ToString("X8") + eax.ToString("X8");
            }
            catch
            {
                return null;
            }
        }

        private string DiskId
        {
            get
            {
                return GetTerminalInfo("Win32_DiskDrive", "Model");
            }
        }

        private string GetTerminalInfo(string path, string prop)
        {
            string strID = null;
            try
            {
                ManagementClass mc = new ManagementClass(path);
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // With several instances, the last one's value is kept. A null property value
                    // throws, and the value read so far is returned instead.
                    strID = mo.Properties[prop].Value.ToString();
                }
                moc = null;
                mc = null;
                return strID;
            }
            catch
            {
                return strID;
            }
        }
    }
}
