/*
 * Holds UDP and ACS packet contents in a shared memory cache, keyed by time and remote endpoint,
 * and optionally writes them to a log. SetUdpPacketMonitor stores the packets. GetUdpList later
 * splits the keys back into time and endpoint, filters and sorts them. The cache handler and the
 * logging switch are static and created on first use.
 */
using BelsaRix.Core;
using System;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace BelsaRix.Modules.Cache
{
    public class MemoryCacheManager
    {
        /// <summary>
        /// Created on first access through MemoryCacheHandlerInstance and reused after that.
        /// </summary>
        static MemoryCacheHandler _memoryCacheHandler;

        /// <summary>
        /// Null until LogUdpAndAcsContent is first read; it then holds the setting parsed from
        /// config.
        /// </summary>
        static bool? _logudpandacscontent;

        /// <summary>
        /// 创建插入日志的目录
        /// </summary>
        /// <returns></returns>
        private static string GetLogPath()
        {
            // The directory is created under the application root when missing, so each call may
            // create it.
            string logPath = HttpRuntime.AppDomainAppPath.ToString() + "RENVIRA_FILES" + "/Log";
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            return logPath;
        }

        /// <summary>
        /// Cache的共通操作实例类
        /// </summary>
        public static MemoryCacheHandler MemoryCacheHandlerInstance
        {
            get
            {
                if (_memoryCacheHandler == null)
                {
                    _memoryCacheHandler = new MemoryCacheHandler();
                }
                return _memoryCacheHandler;
            }
        }

        /// <summary>
        /// 是否记录UDP和ACS日志
        /// </summary>
        static bool LogUdpAndAcsContent
        {
            get
            {
                try
                {
                    // The setting is read once. A missing, empty or unparsable value stores false,
                    // so "True" turns logging on and "yes" turns it off. An exception returns
                    // false without storing, so the next read tries again.
                    if (_logudpandacscontent == null)
                    {
                        var isrecord = System.Configuration.ConfigurationManager.AppSettings["LogUdpAndAcsContent"];
                        if (!string.IsNullOrEmpty(isrecord))
                        {
                            bool isRecordBool = false;
                            if (bool.TryParse(isrecord, out isRecordBool))
                            {
                                _logudpandacscontent = isRecordBool;
                                return isRecordBool;
                            }
                            else
                            {
                                _logudpandacscontent = false; ;
                                return false;
                            }
                        }
                        else
                        {
                            _logudpandacscontent = false; ;
                            return false;
                        }
                    }
                    else
                    {
                        return _logudpandacscontent.Value;
                    }
                }
                catch { }
                return false;
            }
        }


        /// <summary>
        /// 设置或缓存UDP或ACS发送的内容
        /// </summary>
        /// <param name="monitor"></param>
        public static void SetUdpPacketMonitor(UdpPacket monitor)
        {
            if (monitor != null && !string.IsNullOrEmpty(monitor.PacketContent))
            {
                // UDP content must start with "UDP" and contain "&", "=" and "mac". Other content
                // is taken only if it starts with "ACS". The key is "yyyy-MM-dd
                // HH:mm:ss,address:port", so two packets from one endpoint in the same second get
                // the same key.
                if (monitor.PacketContent.StartsWith("UDP") && monitor.PacketContent.Contains("&") && monitor.PacketContent.Contains("=") && monitor.PacketContent.Contains("mac"))
                {
                    MemoryCacheManager.MemoryCacheHandlerInstance.Set(string.Format("{2},{0}:{1}", monitor.RemoteEndPoint.Address, monitor.RemoteEndPoint.Port, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), monitor.PacketContent, 3 * 1);
                    if (LogUdpAndAcsContent)
                    {
                        // The log line is address, port, then fixed "GET", "/" and "NULL", then
                        // the content with line breaks, spaces and tabs removed.
                        NLogLogger.LogRecord("UDPLog", string.Format("{0} {1} {2} {3} {4} {5}", monitor.RemoteEndPoint.Address, monitor.RemoteEndPoint.Port, "GET", "/", "NULL", monitor.PacketContent.Replace("\n", "").Replace(" ", "").Replace("\t", "").Replace("\r", "")), GetLogPath());
                    }
                }
                else if (monitor.PacketContent.StartsWith("ACS"))
                {
                    // This branch reads HttpContext.Current.Request, so it needs a current HTTP
                    // request. Its method, path and user agent take the place of the fixed UDP
                    // fields.
                    var request = HttpContext.Current.Request;
                    MemoryCacheManager.MemoryCacheHandlerInstance.Set(string.Format("{2},{0}:{1}", monitor.RemoteEndPoint.Address, monitor.RemoteEndPoint.Port, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), monitor.PacketContent, 3 * 1);
                    if (LogUdpAndAcsContent)
                    {
                        NLogLogger.LogRecord("ACSLog", string.Format("{0} {1} {2} {3} {4} {5}", monitor.RemoteEndPoint.Address, monitor.RemoteEndPoint.Port, request.HttpMethod, request.Path, request.UserAgent, monitor.PacketContent.Replace("\n", "").Replace(" ", "").Replace("\t", "").Replace("\r", "")), GetLogPath());
                    }
                }
            }
        }


        /// <summary>
        /// Empty sort arguments default to createtime descending. The search is a case-sensitive
        /// substring test on the content.
        /// </summary>
        public static IOrderedEnumerable<UdpPacketMonitor> GetUdpList(string searchkey, string ordercol, string orderType = "desc")
        {
            ordercol = !string.IsNullOrEmpty(ordercol) ? ordercol : "createtime";
            orderType = !string.IsNullOrEmpty(orderType) ? orderType : "desc";
            List<UdpPacketMonitor> list = new List<UdpPacketMonitor>();

            // The scan runs over a list copy of the cache. Keys without a comma are skipped, and
            // an entry that throws is dropped silently.
            foreach (var item in MemoryCacheHandlerInstance.Cache.ToList())
            {
                try
                {
                    if (item.Value != null && !string.IsNullOrEmpty(item.Value.ToString()) && item.Key.Contains(","))
                    {
                        if (!string.IsNullOrEmpty(searchkey))
                        {
                            if (item.Value.ToString().Contains(searchkey))
                            {
                                UdpPacketMonitor packet = new UdpPacketMonitor();
                                // The key is split at the comma: the part before it is the time,
                                // the part after it the endpoint.
                                packet.CreateTime = item.Key.Split(',')[0];
                                packet.RemoteEndPoint = item.Key.Split(',')[1];
                                packet.PacketContents = item.Value.ToString();
                                // Only ACS content has a retry count parsed from it; UDP entries
                                // get 0.
                                packet.RetryCount = (item.Value != null && !string.IsNullOrEmpty(item.Value.ToString()) && item.Value.ToString().StartsWith("ACS")) ? RegexGetRetryCount(item.Value.ToString()) : 0;
                                list.Add(packet);
                            }
                        }
                        else
                        {
                            UdpPacketMonitor packet = new UdpPacketMonitor();
                            packet.CreateTime = item.Key.Split(',')[0];
                            packet.RemoteEndPoint = item.Key.Split(',')[1];
                            packet.PacketContents = item.Value.ToString();
                            packet.RetryCount = (item.Value != null && !string.IsNullOrEmpty(item.Value.ToString()) && item.Value.ToString().StartsWith("ACS")) ? RegexGetRetryCount(item.Value.ToString()) : 0;
                            list.Add(packet);
                        }
                    }
                }
                catch { }
            }
            // Any unknown column or order falls through to ascending by endpoint, so
            // ("retrycount", "up") sorts by endpoint. The ordering is lazy, and DateTime.Parse
            // runs when the result is enumerated.
            if (ordercol.ToLower() == "retrycount" && orderType.ToLower() == "desc")
            {
                return list.OrderByDescending(p => p.RetryCount);
            }
            else if (ordercol.ToLower() == "retrycount" && orderType.ToLower() == "asc")
            {
                return list.OrderBy(p => p.RetryCount);
            }
            else if (ordercol.ToLower() == "createtime" && orderType.ToLower() == "desc")
            {
                return list.OrderByDescending(p => DateTime.Parse(p.CreateTime));
            }
            else if (ordercol.ToLower() == "createtime" && orderType.ToLower() == "asc")
            {
                return list.OrderBy(p => DateTime.Parse(p.CreateTime));
            }
            else if (ordercol.ToLower() == "remoteendpoint" && orderType.ToLower() == "desc")
            {
                return list.OrderByDescending(p => p.RemoteEndPoint);
            }
            return list.OrderBy(p => p.RemoteEndPoint);

        }
        /// <summary>
        /// The first RetryCount element is captured without regard to case.
        /// "&lt;RetryCount&gt;3&lt;/RetryCount&gt;" gives 3. A missing tag, an empty value or "*"
        /// fails int.TryParse and gives 0.
        /// </summary>
        public static int RegexGetRetryCount(string content)
        {
            try
            {
                Regex re = new Regex(".*<RetryCount>(?<num>[0-9*]*?)</RetryCount>.*", RegexOptions.IgnoreCase);
                Match regexMatch = re.Match(content);
                int c = 0;
                if (int.TryParse(regexMatch.Groups["num"].Value, out c))
                {
                    return c;
                }
            }
            catch (Exception)
            {

            }
            return 0;
        }
    }

    /// <summary>
    /// 缓存中的数据类
    /// </summary>
    public class UdpPacketMonitor
    {
        /// <summary>
        /// This holds the raw cached value; RetryCount is derived from it in GetUdpList.
        /// </summary>
        public string PacketContents { get; set; }

        public int RetryCount { get; set; }

        /// <summary>
        /// Left out of Newtonsoft JSON output, so serialized entries carry no address:port.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string RemoteEndPoint { get; set; }

        /// <summary>
        /// Text in "yyyy-MM-dd HH:mm:ss" form, taken from the part of the cache key before the
        /// comma.
        /// </summary>
        public string CreateTime { get; set; }
    }
}
