// Stand-in for the FDPS redirect server, an outside server that tells devices which management
// server to use. Plain stand-in: `mono FdpsServer.exe PORT` serves XML-RPC at
// http://127.0.0.1:PORT/ with the methods the web app's FdpsClient calls, keeping groups (servers)
// and device registrations in memory while it runs. Any Basic credentials are accepted. Each
// method answers [bool, message] as the client expects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using CookComputing.XmlRpc;

namespace FdpsServer
{
    public class FdpsService : XmlRpcListenerService
    {
        private static readonly Dictionary<string, string> Servers = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Devices = new Dictionary<string, string>();

        private static object[] Answer(bool ok, object message) { return new[] { ok, message }; }

        private static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

        [XmlRpcMethod("redirect.addServer")]
        public object[] AddServer(string group, string url)
        {
            lock (Servers)
            {
                if (Servers.ContainsKey(group))
                    return Answer(false, "server_had_existed");
                Servers[group] = url;
            }
            return Answer(true, "OK");
        }

        [XmlRpcMethod("redirect.addMaterialServer")]
        public object[] AddMaterialServer(string[] material)
        {
            return material.Length < 2 ? Answer(false, "miss_params") : AddServer(material[0], material[1]);
        }

        [XmlRpcMethod("redirect.deleteServer")]
        public object[] DeleteServer(string group)
        {
            lock (Servers)
                return Servers.Remove(group) ? Answer(true, "OK") : Answer(false, "server_not_exist");
        }

        [XmlRpcMethod("redirect.getServer")]
        public object[] GetServer(string group)
        {
            lock (Servers)
                return Servers.ContainsKey(group) ? Answer(true, Json(new { name = group, url = Servers[group] })) : Answer(false, "server_not_exist");
        }

        [XmlRpcMethod("redirect.listServers")]
        public object[] ListServers(int limit)
        {
            lock (Servers)
                return Answer(true, Json(Servers.Take(limit).Select(s => new { name = s.Key, url = s.Value })));
        }

        [XmlRpcMethod("redirect.registerDevice")]
        public object[] RegisterDevice(string mac, string group)
        {
            lock (Servers)
            {
                if (!Servers.ContainsKey(group))
                    return Answer(false, "server_not_exist");
                if (Devices.ContainsKey(mac))
                    return Answer(false, "device_had_existed");
                Devices[mac] = group;
            }
            return Answer(true, "OK");
        }

        [XmlRpcMethod("redirect.registerDevices")]
        public object[] RegisterDevices(string group, string[] macs)
        {
            bool all = true;
            foreach (string mac in macs)
                all &= (bool)RegisterDevice(mac, group)[0];
            return Answer(all, all ? "OK" : "some_devices_failed");
        }

        [XmlRpcMethod("redirect.deRegisterDevice")]
        public object[] DeRegisterDevice(string mac)
        {
            lock (Servers)
                return Devices.Remove(mac) ? Answer(true, "OK") : Answer(false, "device_not_exist");
        }

        [XmlRpcMethod("redirect.deRegisterDevices")]
        public object[] DeRegisterDevices(string[] macs)
        {
            bool all = true;
            foreach (string mac in macs)
                all &= (bool)DeRegisterDevice(mac)[0];
            return Answer(all, all ? "OK" : "some_devices_failed");
        }

        [XmlRpcMethod("redirect.editDevice")]
        public object[] EditDevice(string mac, string group)
        {
            lock (Servers)
            {
                if (!Devices.ContainsKey(mac))
                    return Answer(false, "device_not_exist");
                if (!Servers.ContainsKey(group))
                    return Answer(false, "server_not_exist");
                Devices[mac] = group;
            }
            return Answer(true, "OK");
        }

        [XmlRpcMethod("redirect.checkDevice")]
        public object[] CheckDevice(string mac)
        {
            lock (Servers)
                return Devices.ContainsKey(mac) ? Answer(true, Devices[mac]) : Answer(false, "device_not_exist");
        }

        [XmlRpcMethod("redirect.listDevices")]
        public object[] ListDevices(int limit)
        {
            lock (Servers)
                return Answer(true, Json(Devices.Take(limit).Select(d => new { mac = d.Key, server = d.Value })));
        }

        [XmlRpcMethod("redirect.listDevicesByServer")]
        public object[] ListDevicesByServer(string group)
        {
            lock (Servers)
                return Answer(true, Json(Devices.Where(d => d.Value == group).Select(d => d.Key)));
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("FDPS stand-in at http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                new FdpsService().ProcessRequest(context);
            }
        }
    }
}
