/*
 * Decides whether the certificate needs renewing and starts the renewal, using the stored XML
 * settings. The constructor loads the SSL config list and uses only its first entry. CheckValidity
 * returns true, meaning no renewal is needed, when auto-renew is not set up. Otherwise it compares
 * the last recorded renewal date plus ValidityDay against now. Renew launches the tool through
 * SSLOperate and, once launched, records today's date with SetRenewConfig. CheckValidity later
 * reads that date back through GetRenewConfig.
 */
using System;
using System.Linq;
using BelsaRix.Config;
using System.Xml.Serialization;
using BelsaRix.Modules.Log;

namespace BelsaRix.Maintain.Ssl
{
    public class SSLManager
    {
        /// <summary>
        /// SSL的有效天数警报线
        /// </summary>
        private const int SLL_WARN_DAY = 3;

        /// <summary>
        /// SSL配置
        /// </summary>
        private SslConfigList _sslCfgList = null;

        /// <summary>
        /// SSL配置
        /// </summary>
        private SslConfig _sslCfg = null;

        /// <summary>
        /// 构造
        /// </summary>
        public SSLManager()
        {
            // Read returns an empty list when the file is missing, so _sslCfg then stays null and
            // SslHadConfigure reports false.
            _sslCfgList = SslConfigList.Read(SslConfig.SSL_CONFIG_FILE);
            if(_sslCfgList !=null && _sslCfgList.Count >0)
            _sslCfg = _sslCfgList[0];
        }
          
        #region SSL续订用到的方法

        /// <summary>
        /// 判断SSL是否已配置
        /// </summary>
        /// <returns></returns>
        private bool SslHadConfigure()
        {
            if (_sslCfg == null)
            {
                Logger.Trace("SSLRenewDebug", "ssl config empty", LogType.DEBUG);
                return false;
            }
            if (_sslCfg.WebDomain == null || _sslCfg.WebDomain.Trim().Length == 0)
            {
                Logger.Trace("SSLRenewDebug", "ssl config web domain empty", LogType.DEBUG);
                return false;
            }
            // A config that exists but has AutoRenew turned off is treated the same as having no
            // config.
            return _sslCfg.AutoRenew;
        }

        /// <summary>
        /// 判断SSL证书的有效时间是否处于有效期（否）
        /// </summary>
        /// <returns></returns>
        public bool CheckValidity()
        {
            if (!SslHadConfigure())
            {
                Logger.Trace("SSLRenewDebug", "ssl config not exists", LogType.DEBUG);
                // True here reports the certificate as still valid, so an unconfigured or disabled
                // setup is never flagged for renewal.
                return true;
            }
            DateTime renewDate;
            RenewConfig renewCfg = GetRenewConfig();
            if (DateTime.TryParse(renewCfg.LastRenewDate, out renewDate))
            {
                // Uses the SSL config's ValidityDay, not the one stored in the renew file, and
                // TimeSpan.Days truncates. Renewed 85 days ago with ValidityDay 90 gives 5 days
                // left, above the 3-day line, so the result is true. Renewed 88 days ago gives 2,
                // so the result is false.
                int leftDay = (renewDate.AddDays(_sslCfg.ValidityDay) - DateTime.Now).Days;
                Logger.Trace("SSLRenewDebug", "ssl config not exists", LogType.DEBUG);
                return leftDay > SLL_WARN_DAY;
            }
            Logger.Trace("SSLRenewDebug", "check ssl validity false", LogType.DEBUG);
            // An unparsable LastRenewDate is treated as expiring, so the certificate is reported
            // as needing renewal.
            return false;
        }

        /// <summary>
        /// 续订SSL，只有在有新配置的情况下才需要延期替换原有的ssl续订配置
        /// </summary>
        /// <returns></returns>
        public bool Renew()
        {
            string currentPath = System.Web.HttpRuntime.AppDomainAppPath.ToString();
            string letsEncryptFile = currentPath + @"ExtKits/Acme/letsencrypt.exe";
            string manualHost = _sslCfg.WebDomain;
            SSLOperate ssl = new SSLOperate(letsEncryptFile, manualHost);
            bool ok = ssl.Renew();
            // The date is recorded as soon as the tool starts, not when it finishes. The
            // yyyy-MM-dd form is what SetRenewConfig and CheckValidity parse back.
            if(ok) SetRenewConfig(_sslCfg.ValidityDay, DateTime.Now.ToString("yyyy-MM-dd"));
            return ok;
        }
        
        #region 续订配置

        /// <summary>
        /// 保存续订的参数
        /// </summary>
        /// <param name="validityDay"></param>
        /// <param name="renewDay"></param>
        /// <returns></returns>
        public bool SetRenewConfig(int validityDay, string renewDay)
        {
            DateTime date;
            // A zero validity or an unparsable date is refused without writing anything. Otherwise
            // the file is overwritten with a single-entry list, which discards any earlier
            // entries.
            if (validityDay == 0 || !DateTime.TryParse(renewDay, out date))
                return false;
            RenewConfig rConfig = new RenewConfig() { ValidityDay = validityDay, LastRenewDate = renewDay };
            RenewConfigList rConfigList = new RenewConfigList();
            rConfigList.Add(rConfig);
            rConfigList.Write(RenewConfig.RENEW_CONFIG_FILE);
            return true;
        }

        /// <summary>
        /// 获取续订配置
        /// </summary>
        /// <returns></returns>
        private RenewConfig GetRenewConfig()
        {
            RenewConfig renewCfg = RenewConfigList.Read(RenewConfig.RENEW_CONFIG_FILE).FirstOrDefault();
            // A missing file, an empty list, or an entry with ValidityDay below 1 falls back to
            // the SSL config's validity and a far-past renew date. CheckValidity then computes a
            // negative remaining count and returns false. _sslCfg must be non-null here, which
            // CheckValidity ensures through SslHadConfigure.
            if(renewCfg == null || renewCfg.ValidityDay < 1)
            {
                renewCfg = new RenewConfig();
                renewCfg.ValidityDay = _sslCfg.ValidityDay;
                renewCfg.LastRenewDate = new DateTime(1970,1,1).ToString("yyyy-MM-dd");
            }
            return renewCfg;
        }

        #endregion
        #endregion
    }
}
