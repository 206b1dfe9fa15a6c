/*
 * Bridges the native libfdmp.dll device-management library to the device store. StartListener
 * hands the library the first Ethernet interface and a callback, and the library then reports each
 * device's MAC and network settings through FdmpHandler, which inserts or updates an FdmpEntity
 * via FdmpProxy. SendDiscovery, SetIp and LocateDev pass requests on to the library and return
 * false until StartListener has succeeded. Every native call signals failure with -1, and any
 * other return counts as success.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using MiraLin.Entity.Fdmp;
using MiraLin.Utils;
using System.Net.NetworkInformation;

namespace SolmeRo.Fdmp
{
    class FdmpHelper
    {
        private static FdmpHelper fdmpHelper = null;

        public delegate void AppHandler(string mac, string ip, string netmask, string gateway, string dns);
        
        /// <summary>
        /// Keeps the callback delegate referenced for the singleton's lifetime, so the garbage
        /// collector does not reclaim it while the native library may still call through the
        /// pointer that fdmpInit received.
        /// </summary>
        AppHandler _appHandler = null;
        bool _started = false;
        FdmpProxy _fdmpProxy = null;
        /// <summary>
        /// Owner id stamped onto newly discovered devices; set by StartListener.
        /// </summary>
        string _userId = null;

        [DllImport("libfdmp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fdmpInit(string ifName, AppHandler handler);

        [DllImport("libfdmp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fdmpUninit();

        [DllImport("libfdmp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fdmpDiscovery();

        [DllImport("libfdmp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fdmpSetDevIp(string dstMac, string ip, string netmask, string gateway, string dns);

        [DllImport("libfdmp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int fdmpLocateDev(string dstMac, int type);

        private FdmpHelper()
        {
            //注册fdmp回调
            _appHandler = new AppHandler(FdmpHandler);

            _fdmpProxy = new FdmpProxy();
        }

        /// <summary>
        /// 创建并获取FdmpHelper的单例对象
        /// </summary>
        public static FdmpHelper GetInstance()
        {
            // Creates the single instance on the first call; later calls return that same object.
            if (fdmpHelper == null)
            {
                fdmpHelper = new FdmpHelper();
            }
            return fdmpHelper;
        }

        /// <summary>
        /// fdmp回调处理函数
        /// </summary>
        private void FdmpHandler(string mac, string ip, string netmask, string gateway, string dns)
        {
            //更新FDMP数据库和内存列表
            FdmpEntity fe = _fdmpProxy.GetFdmpByMac(mac);
            if (fe != null)
            {
                // Writes back only when one of the four network fields differs, so repeated
                // identical reports cause no store update.
                if (fe.Ip != ip || fe.Netmask != netmask || fe.Gateway != gateway || fe.Dns != dns)
                {
                    fe.Ip = ip;
                    fe.Netmask = netmask;
                    fe.Gateway = gateway;
                    fe.Dns = dns;
                    _fdmpProxy.UpdateFdmp(fe);
                }
            }
            else
            {
                // An unseen MAC becomes a new record owned by the user passed to StartListener,
                // stamped with local time in yyyy-MM-dd HH:mm:ss form.
                fe = new FdmpEntity();
                fe.OwnerId = _userId;
                fe.Mac = mac;
                fe.Ip = ip;
                fe.Netmask = netmask;
                fe.Gateway = gateway;
                fe.Dns = dns;
                fe.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                _fdmpProxy.AddFdmp(fe);
            }
        }

        /// <summary>
        /// Returns the Id of the first adapter of type Ethernet in enumeration order, whatever its
        /// operational state, or null when there is none.
        /// </summary>
        private string GetInterNetworkId()
        {
            NetworkInterface[] NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in NetworkInterfaces)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    return ni.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// 开启FDMP数据监听
        /// </summary>
        public bool StartListener(string userId)
        {
            string ifName = GetInterNetworkId();
            // Without an Ethernet adapter the call fails before the user id or the native library
            // is touched.
            if (ifName == null) return false;
            _userId = userId;
            int ret = fdmpInit(ifName, _appHandler);
            // Example: fdmpInit returning 0 or 1 marks the helper started and returns true; only
            // -1 leaves it stopped.
            if (ret != -1) _started = true;
            return ret != -1;
        }

        /// <summary>
        /// 结束FDMP数据监听
        /// </summary>
        public bool StopListener()
        {
            int ret = fdmpUninit();
            if (ret != -1) _started = false;
            return ret != -1;
        }

        /// <summary>
        /// 发送FDMP局域网探测数据包
        /// </summary>
        /// <returns>成功返回true，失败返回false</returns>
        public bool SendDiscovery()
        {
            if (!_started) return false;
            int ret = fdmpDiscovery();
            return ret != -1;
        }

        public bool SetIp(string mac, string ip, string netmask, string gateway, string dns)
        {
            if (!_started) return false;
            int ret = fdmpSetDevIp(mac, ip, netmask, gateway, dns);
            // Only a return of exactly 0 persists the new settings; any other value except -1
            // still yields true but skips the store write.
            if (ret == 0)
            {
                //保存到数据库
                FdmpEntity fe = new FdmpEntity();
                // The record passed to UpdateFdmp is built fresh with just the MAC and network
                // fields, not loaded from the store.
                fe.Mac = mac;
                fe.Ip = ip;
                fe.Netmask = netmask;
                fe.Gateway = gateway;
                fe.Dns = dns;
                _fdmpProxy.UpdateFdmp(fe);
            }
            return ret != -1;
        }

        public bool LocateDev(string mac, int type)
        {
            if (!_started) return false;
            int ret = fdmpLocateDev(mac, type);
            return ret != -1;
        }
    }
}
