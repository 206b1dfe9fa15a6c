using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using BelsaRix.MountManagement;

namespace BelsaRix.Modules.Network
{
    /// <summary>
    /// Local port checks for the servers' fixed ports, and clearing a port held by a stale
    /// instance of this program (another process started with the same command line, e.g. a
    /// previous host that did not exit). Process and socket owners are read from /proc, so
    /// ForceKeep and KillDirtyProcesses act only on Linux.
    /// </summary>
    public static class PortUtil
    {
        private const int MIN_PORT = 1024;
        private const int MAX_PORT = 65535;
        private const int KILL_WAIT = 2000;

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// True when the port cannot be bound for TCP and UDP on this machine (under Mono the
        /// connection and listener tables also list sockets that no longer hold the port).
        /// </summary>
        public static bool PortInUse(int port)
        {
            return !CanBind(port);
        }

        /// <summary>
        /// The port after the given one, wrapping from 65535 back to 1024.
        /// </summary>
        public static int GetNextPort(int port)
        {
            return port >= MAX_PORT ? MIN_PORT : port + 1;
        }

        /// <summary>
        /// Ends stale instances of this program that hold a socket on the port; true when the
        /// port is free afterwards. Other programs are left alone.
        /// </summary>
        public static bool ForceKeep(int port)
        {
            HashSet<string> inodes = GetSocketInodes(port);
            if (inodes.Count > 0)
            {
                foreach (int pid in GetStaleInstances())
                {
                    if (GetSocketInodesOf(pid).Overlaps(inodes))
                        ExeLauncher.KillPid(pid, KILL_WAIT);
                }
            }
            return !PortInUse(port);
        }

        /// <summary>
        /// Ends every stale instance of this program, whatever ports it holds.
        /// </summary>
        public static void KillDirtyProcesses()
        {
            foreach (int pid in GetStaleInstances())
            {
                ExeLauncher.KillPid(pid, KILL_WAIT);
            }
        }

        private static bool CanBind(int port)
        {
            try
            {
                TcpListener tcp = new TcpListener(IPAddress.Any, port);
                tcp.Start();
                tcp.Stop();
                // Mono turns address reuse on for every UDP socket; with it off here, a socket that
                // another process holds on the port (on any address) makes the bind fail.
                using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                    udp.Bind(new IPEndPoint(IPAddress.Any, port));
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Processes other than this one and its parent whose command line equals this one's.
        /// </summary>
        private static List<int> GetStaleInstances()
        {
            List<int> pids = new List<int>();
            if (!Directory.Exists("/proc/self"))
                return pids;
            int self = Process.GetCurrentProcess().Id;
            int parent = GetParentId(self);
            byte[] own = ExeLauncher.ReadProcFile("/proc/" + self + "/cmdline");
            if (own == null || own.Length == 0)
                return pids;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid) || pid == self || pid == parent)
                    continue;
                byte[] cmdline = ExeLauncher.ReadProcFile(dir + "/cmdline");
                if (cmdline != null && cmdline.SequenceEqual(own))
                    pids.Add(pid);
            }
            return pids;
        }

        private static int GetParentId(int pid)
        {
            byte[] stat = ExeLauncher.ReadProcFile("/proc/" + pid + "/stat");
            if (stat == null)
                return -1;
            // "pid (name) state ppid ...": the name may hold spaces, so read after the last ')'.
            string text = Encoding.ASCII.GetString(stat);
            string[] fields = text.Substring(text.LastIndexOf(')') + 1).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int parent;
            return fields.Length > 1 && int.TryParse(fields[1], out parent) ? parent : -1;
        }

        /// <summary>
        /// Inodes of the TCP/UDP sockets (IPv4 and IPv6) whose local port is the given one.
        /// </summary>
        private static HashSet<string> GetSocketInodes(int port)
        {
            HashSet<string> inodes = new HashSet<string>();
            foreach (string table in new string[] { "tcp", "tcp6", "udp", "udp6" })
            {
                string file = "/proc/net/" + table;
                if (!File.Exists(file))
                    continue;
                foreach (string line in File.ReadAllLines(file).Skip(1))
                {
                    // sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode
                    string[] cols = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length < 10)
                        continue;
                    int colon = cols[1].LastIndexOf(':');
                    int localPort;
                    if (colon >= 0 && int.TryParse(cols[1].Substring(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out localPort)
                        && localPort == port && cols[9] != "0")
                        inodes.Add(cols[9]);
                }
            }
            return inodes;
        }

        private static HashSet<string> GetSocketInodesOf(int pid)
        {
            HashSet<string> inodes = new HashSet<string>();
            try
            {
                byte[] buffer = new byte[256];
                foreach (string fd in Directory.GetFiles("/proc/" + pid + "/fd"))
                {
                    int length = readlink(fd, buffer, buffer.Length);
                    if (length <= 0)
                        continue;
                    string target = Encoding.ASCII.GetString(buffer, 0, length);
                    if (target.StartsWith("socket:[") && target.EndsWith("]"))
                        inodes.Add(target.Substring(8, target.Length - 9));
                }
            }
            catch
            {
            }
            return inodes;
        }
    }
}
