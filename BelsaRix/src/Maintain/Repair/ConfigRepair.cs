/*
 * Checks the server host and port reported by NetworkUtil against the current HTTP request and
 * repairs the first entry of the system config file from the request. CheckSystemConfig sets the
 * ServerHostCorrect and ServerPortCorrect flags on SysInfo, and Repair acts on those flags.
 * FixPort and FixHost edit the shared _sysConfig and set _modify, and Repair writes the file once,
 * only if something changed.
 */
using BelsaRix.Config;
using BelsaRix.Controllers;
using BelsaRix.Modules.Network;
using System;
using System.Collections.Generic;
using System.Web;
namespace BelsaRix.Maintain.Repair
{
    public class ConfigRepair
    {
        private readonly string PROTOCOL_HTTP = "http://";
        private readonly string PROTOCOL_HTTPS = "https://";

        private SysInfo _sysInfo = null;
        private HttpRequestBase _request = null;
        private SystemConfigList _sysConfigList = null;
        private SystemConfig _sysConfig = null;
        private bool _modify = false;

        public ConfigRepair(SysInfo sysInfo, HttpRequestBase request)
        {
            _sysInfo = sysInfo;
            _request = request;

            // Only the first entry is checked and repaired. With an empty list _sysConfig stays
            // null, and the Fix methods then create and append a new entry.
            _sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
            if (_sysConfigList != null && _sysConfigList.Count > 0)
                _sysConfig = _sysConfigList[0];
        }

        public bool CheckSystemConfig()
        {
            string serverHost = NetworkUtil.GetServerIp();
            int serverPort = NetworkUtil.GetServerPort();

            _sysInfo.ServerHostCorrect = serverHost != null && serverHost.Trim().Length > 0;
            // A request on port 443 passes whatever port is configured; for example, configured
            // 8080 with a request on 443 counts as correct. A reported port of 0 never passes.
            _sysInfo.ServerPortCorrect = (serverPort != 0) && (serverPort == _request.Url.Port || 443 == _request.Url.Port);
            return _sysInfo.ServerHostCorrect && _sysInfo.ServerPortCorrect;
        }

        public SysInfo Repair()
        {
            if (!_sysInfo.ServerPortCorrect)
                FixPort();
            if (!_sysInfo.ServerHostCorrect)
                FixHost();
            if (_modify)
                _sysConfigList.Write(SystemConfig.SYSTEM_CONFIG_FILE);
            return _sysInfo;
        }

        private void FixPort()
        {
            if (_request.Url.Port == 443)
                return;
            if (_sysConfig != null)
            {
                if (_request.Url.Port == _sysConfig.ServerPort)
                {
                    _sysInfo.ServerPortCorrect = true;
                }
                else
                {
                    _sysConfig.ServerPort = _request.Url.Port;
                    _modify = true;
                }
            }
            else
            {
                _sysConfig = new SystemConfig();
                _sysConfig.ServerPort = _request.Url.Port;
                _sysConfigList.Add(_sysConfig);
                _modify = true;
                _sysInfo.ServerPortCorrect = true;
            }
        }

        private void FixHost()
        {
            string currentIp = _request.Url.Host.ToLower();
            if (currentIp.Contains(PROTOCOL_HTTP))
                currentIp = currentIp.Substring(PROTOCOL_HTTP.Length);
            else if (currentIp.Contains(PROTOCOL_HTTPS))
                currentIp = currentIp.Substring(PROTOCOL_HTTPS.Length);
            
            if (_sysConfig == null)
            {
                _sysConfig = new SystemConfig();
                _sysConfig.ServerPort = _request.Url.Port;
                _sysConfigList.Add(_sysConfig);
            }

            // An IP host becomes ServerIp. It also replaces Domain when Domain is blank or is
            // itself an IP, so a configured domain name survives access by address.
            if (NetworkUtil.IsIP(currentIp))
            {
                _sysConfig.ServerIp = currentIp;
                if (_sysConfig.Domain == null || _sysConfig.Domain.Trim().Length == 0 || NetworkUtil.IsIP(_sysConfig.Domain.Trim()))
                    _sysConfig.Domain = currentIp;
                _modify = true;
                _sysInfo.ServerHostCorrect = true;
            }
            else
            {
                // A name host becomes Domain. ServerIp is set only when exactly one valid local IP
                // exists; otherwise the host stays marked incorrect, and the new Domain is written
                // only if FixPort had already set _modify.
                _sysConfig.Domain = currentIp;
                List<string> netWorkList = NetworkUtil.GetValidLocalIps();
                if (netWorkList != null && netWorkList.Count == 1)
                {
                    _sysConfig.ServerIp = netWorkList[0];
                    _modify = true;
                    _sysInfo.ServerHostCorrect = true;
                }
            }
        }
    }
}
