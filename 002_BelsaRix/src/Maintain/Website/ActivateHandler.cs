using System;
using System.Collections.Generic;
using System.IO;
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

        private bool Write(string key, string filePath)
        {
            if (key != null && key.Trim() != string.Empty)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(key);
                List<byte> byteList = new List<byte>();
                foreach (byte b in bytes)
                {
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
                return GetTerminalInfo("Win32_Processor", "ProcessorId");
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
