/*
 * Drives a command-line certificate tool, found at a given file path, for one host name. Create
 * builds a manual-plugin command line from the host, web root and email, quoting each value with
 * QuoteArgument. Renew passes a renew or force-renew flag, but only when the host already answers
 * over HTTPS. Both kill any process still held in _process before starting a new one with the
 * "runas" verb, and return true as soon as it starts, without waiting for it to exit. ProcessClose
 * kills and forgets that tracked process.
 */
using BelsaRix.Modules.Log;
using BelsaRix.Config;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;

namespace BelsaRix.Maintain.Ssl
{
    public class SSLOperate
    {
        /// <summary>
        /// 创建ACME证书参数1
        /// </summary>
        private const string PLUGIN = "--plugin manual ";

        /// <summary>
        /// 创建ACME证书参数2
        /// </summary>
        private const string MANIUALHOST = " --manualhost ";

        /// <summary>
        /// 创建ACME证书参数3
        /// </summary>
        private const string WEBROOT = " --webroot ";

        /// <summary>
        /// 创建ACME证书参数4
        /// </summary>
        private const string EMAIL = " --emailaddress ";

        /// <summary>
        /// 创建ACME证书参数5
        /// </summary>
        private const string ACCEPTTOS = " --accepttos ";

        /// <summary>
        /// 创建ACME证书参数6
        /// </summary>
        private const string TASK_USER = " --usedefaulttaskuser";

        /// <summary>
        /// 续订证书检测有效期且延期更新
        /// </summary>
        private const string RENEW = "--renew";

        /// <summary>
        /// 强行续订证书
        /// </summary>
        private const string FORCERENEW = "--forcerenewal";

        /// <summary>
        /// 判断目的连接是否存在
        /// </summary>
        public bool SSLIsExisted
        {
            get
            {
                try
                {
                    if (_manualHost == null || _manualHost == string.Empty)
                        return false;
                    //创建一个HTTPWebRequest对象到目的URL
                    HttpWebRequest request = (HttpWebRequest)System.Net.HttpWebRequest.Create(@"https://" + _manualHost);
                    request.Method = "GET";
                    request.ContentType = "text/xml";
                    request.Timeout = 2000;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// ExtKit程序的进程
        /// </summary>
        private Process _process = null;

        /// <summary>
        /// SSL证书生成工具Letsencrpt的完整路径
        /// </summary>
        private string _letsEncrptFilePath = null;

        /// <summary>
        /// 申请绑定的证书域名
        /// </summary>
        private string _manualHost = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="letsEncrptPath"></param>
        /// <param name="manualHost"></param>
        public SSLOperate(string letsEncrptPath, string manualHost)
        {
            _letsEncrptFilePath = letsEncrptPath;
            _manualHost = manualHost;
        }

        /// <summary>
        /// 获取SSL执照
        /// </summary>
        /// <param name="force">是否继续执行强制续订命令</param>
        /// <returns></returns>
        public bool Renew(bool force =false)
        {
            bool ret = false;
            Logger.Trace("SSLRenewDebug", "renew operate, toole path=" + _letsEncrptFilePath, LogType.DEBUG);
            // Renewal needs both a reachable HTTPS site and the tool file on disk. Otherwise
            // nothing starts and false is returned.
            if (SSLIsExisted && System.IO.File.Exists(_letsEncrptFilePath))
            {
                Logger.Trace("SSLRenewDebug", "renew tool ready", LogType.DEBUG);
                // An earlier tool process still tracked is killed first, so _process only ever
                // refers to the latest run.
                if (_process != null)
                    ProcessClose();
                _process = new Process();
                _process.StartInfo.FileName = _letsEncrptFilePath;
                _process.StartInfo.Verb = "runas";
                if (force)
                    _process.StartInfo.Arguments = FORCERENEW;
                else
                    _process.StartInfo.Arguments = RENEW;
                // Start returns without waiting, so true means the tool was launched, not that the
                // certificate was renewed.
                _process.Start();
                Logger.Trace("SSLRenewDebug", "do renew operate", LogType.DEBUG);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 创建SSL证书
        /// </summary>
        /// <param name="email"></param>
        /// <param name="webRoot"></param>
        /// <returns></returns>
        public bool Create(string email, string webRoot)
        {
            bool ret = false;
            // A null host, web root or email returns false before the tool file is checked. Empty
            // strings are not rejected here, and these checks also keep null away from
            // QuoteArgument.
            if (_manualHost == null || webRoot == null || email == null)
                return ret;
            if (System.IO.File.Exists(_letsEncrptFilePath))
            {
                if (_process != null)
                    ProcessClose();
                _process = new Process();
                _process.StartInfo.FileName = _letsEncrptFilePath;
                _process.StartInfo.Verb = "runas";
                // With host a.b, web root C:\w and email x@y, the arguments become --plugin manual
                // --manualhost "a.b" --webroot "C:\w" --emailaddress "x@y"  --accepttos
                // --usedefaulttaskuser. Each constant carries its own surrounding spaces.
                _process.StartInfo.Arguments = PLUGIN + MANIUALHOST + QuoteArgument(_manualHost) + WEBROOT + QuoteArgument(webRoot) + EMAIL + QuoteArgument(email) + " " + ACCEPTTOS + TASK_USER;
                _process.Start();
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 将参数值加引号并转义，作为单个命令行参数
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string QuoteArgument(string value)
        {
            // Follows the Windows command-line quoting rules. Backslashes are literal unless they
            // precede a double quote, so they are counted and only written out once the next
            // character is known. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes
            // "C:\dir\\".
            StringBuilder strB = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                // Before a quote, n pending backslashes become 2n+1: each backslash is doubled and
                // one more escapes the quote. Before any other character they stay as n.
                strB.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                strB.Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            strB.Append('\\', slashes * 2).Append('"');
            return strB.ToString();
        }

        /// <summary>
        /// 进程结束
        /// </summary>
        public void ProcessClose()
        {
            // A failed Kill, for example on a process that already exited, is swallowed. The
            // finally block clears the field either way, so the next Renew or Create starts
            // without a tracked process.
            if (_process != null)
            {
                try
                {
                    _process.Kill();
                }
                catch
                {
                }
                finally
                {
                    _process = null;
                }
            }
        }
    }
}
