/*
 * Declares a serialization-kind enum and Windows bindings for sending ARP requests to get MAC
 * addresses and for converting dotted IPv4 strings to integers.
 */
using System;
using System.Runtime.InteropServices;

namespace BelsaRix
{
    public enum SerializationType
    {
        Xml = 0,
        Json,
        DataContract,
        Binary
    }

    public struct WindowsSDK
    {
        /// <summary>
        /// SendARP writes the hardware address into mac and its byte count into length.
        /// </summary>
        [DllImport("Iphlpapi.dll")] //发送ARP请求获取MAC地址
        public static extern int SendARP(Int32 dest, Int32 host, ref Int64 mac, ref Int32 length);
        [DllImport("Ws2_32.dll")]  //将string转换成Int32(IP)
        public static extern Int32 inet_addr(string ip);
    }
}
