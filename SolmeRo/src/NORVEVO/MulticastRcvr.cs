/*
 * Receives UDP datagrams sent to a fixed multicast group and turns those that parse as SIP
 * requests into events. Two background threads share one queue. The receive thread copies each
 * datagram, with its sender end point, into the queue. The processing thread dequeues each packet,
 * splits the first line into method, URI and version, hands the rest to the SIP request parser,
 * then raises MulticaseReceived. The constructor only creates the threads; Setup stores the port
 * and starts both, and Teardown aborts them, closes the socket and drops the queue.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LumiSoft.Net.SIP.Stack;
using System.Collections.Generic;
using LumiSoft.Net;
using System.IO;
using System.Configuration;

namespace SolmeRo.NORVEVO
{
    internal class MulticastRcvr
    {
        /// <summary>
        /// Shared by the two threads, and both Enqueue and Dequeue lock on it; it stays near
        /// MAX_QUEUE_SIZE because the receive loop stops reading while the count is at that limit.
        /// </summary>
        private Queue<MulticastUdpPacket> qPackets = null;

        private UdpClient udpClient = null;
        private Thread recvThread = null;
        private Thread procThread = null;

        /// <summary>
        /// Size of the first receive buffer only; UdpClient.Receive returns a new array, so this
        /// does not limit datagram length.
        /// </summary>
        const int MTU = 1400;
        const int MAX_QUEUE_SIZE = 200;

        const string MULTICAST_IP = "224.0.1.75";

        /// <summary>
        /// Static, so every instance shares the port last given to Setup; the receive thread reads
        /// it when it binds.
        /// </summary>
        static int _port = 0;

        #region -- public events --
        /// <summary> 
        /// Occurs when multicast message is received. 
        /// </summary> 
        public event EventHandler<MulticastRecvdEventArgs> MulticaseReceived = null;
        #endregion

        public MulticastRcvr()
        {
            qPackets = new Queue<MulticastUdpPacket>();

            recvThread = new Thread(new ThreadStart(ProcessIncomingMulticastUdp));

            procThread = new Thread(new ThreadStart(ProcessPackets));
        }

        /// <summary>
        /// Call once per instance: a Thread can be started only once, so a second call throws.
        /// </summary>
        public void Setup(int port)
        {
            _port = port;
            recvThread.Start();
            procThread.Start();
        }

        /// <summary>
        /// Leaves the threads and the queue null, so Setup cannot be called again on this instance.
        /// </summary>
        public void Teardown()
        {
            if (recvThread != null)
            {
                recvThread.Abort();
                recvThread = null;
            }

            if (procThread != null)
            {
                procThread.Abort();
                procThread = null;
            }

            if (udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }

            qPackets = null;
        }

        internal void OnMulitcaseReceived(MulticastRecvdEventArgs e)
        {
            if (MulticaseReceived != null)
                MulticaseReceived(this, e);
        }

        private void ProcessIncomingMulticastUdp()
        {
            byte[] received = new byte[MTU];

            // The socket is bound on the receive thread, so udpClient stays null until this thread
            // runs, and a bind failure surfaces here, not in Setup. It is bound to the group
            // address: the SIP stack has the same port, and unicast to it must reach the stack.
            IPAddress ip = IPAddress.Parse(MULTICAST_IP);
            udpClient = new UdpClient(new IPEndPoint(ip, _port));
            // Receive overwrites ep with each sender's address, and that address goes into the
            // queued packet.
            IPEndPoint ep = new IPEndPoint(ip, _port);

            // MulticastInterface in SolmeRo.exe.config, when set, is the local address joined on.
            string ifIp = ConfigurationManager.AppSettings["MulticastInterface"];
            if (string.IsNullOrEmpty(ifIp)) udpClient.JoinMulticastGroup(ip);
            else udpClient.JoinMulticastGroup(ip, IPAddress.Parse(ifIp));

            // While the queue is full it sleeps 1 ms at a time without reading, so datagrams wait
            // in the socket buffer instead of growing the queue.
            while (true)
            {
                if (qPackets.Count >= MAX_QUEUE_SIZE)
                    Thread.Sleep(1);
                else
                {
                    received= udpClient.Receive(ref ep);
                    int size = received.Length;
                    byte[] temp = new byte[size];
                    Array.Copy(received, temp, size);
                    lock (qPackets)
                    {
                        qPackets.Enqueue(new MulticastUdpPacket(ep, temp));
                    }
                }
            }
        }

        private void ProcessPackets()
        {
            while (true)
            {
                // Polls with 1 ms sleeps while the queue is empty rather than blocking.
                if (qPackets.Count == 0)
                    Thread.Sleep(1);
                else
                {
                    MulticastUdpPacket p = null;

                    lock (qPackets)
                    {
                        p = qPackets.Dequeue();
                    }
                    if (p != null)
                    {
                        SIP_Request req = null;
                        try
                        {
                            req = Parse(new MemoryStream(p.Data));
                        }
                        catch (Exception)
                        {
                            // Data that is not a well-formed SIP request is dropped.
                            req = null;
                        }
                        if (req != null)
                            OnMulitcaseReceived(new MulticastRecvdEventArgs(p.RemoteEndPoint, req));
                    }
                        
                }
            }
        }

        /// <summary>
        /// Example: the first line "OPTIONS sip:x SIP/2.0" splits on spaces into three parts; a
        /// line with any other count of parts throws, and ProcessPackets then drops the datagram.
        /// InternalParse continues from the lines after the first.
        /// </summary>
        private SIP_Request Parse(Stream stream)
        {
            StreamLineReader r = new StreamLineReader(stream);
            r.Encoding = "utf-8";
            string[] requestLine = r.ReadLineString().Split(new char[] { ' ' });

            if (requestLine.Length != 3)
                throw new Exception("Invalid SIP request data ! Method line doesn't contain: SIP-Method SIP-URI SIP-Version.");

            // The first token becomes the method, the second is parsed as an absolute URI, and the
            // third is kept as the version text.
            SIP_Request req = new SIP_Request(requestLine[0]);
            req.RequestLine.Uri = AbsoluteUri.Parse(requestLine[1]);
            req.RequestLine.Version = requestLine[2];

            req.InternalParse(stream);

            return req;
        }

        /// <summary>
        /// Pairs the sender end point with its own copy of the datagram bytes while the packet
        /// waits between the two threads.
        /// </summary>
        private class MulticastUdpPacket
        {
            public MulticastUdpPacket(IPEndPoint remoteEP, byte[] data)
            {
                RemoteEndPoint = remoteEP;
                Data = data;
            }

            public IPEndPoint RemoteEndPoint { get; private set; }

            public byte[] Data { get; private set; }
        }    
    }

    /// <summary>
    /// Carries the sender and the parsed request to MulticaseReceived handlers.
    /// </summary>
    internal class MulticastRecvdEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Gets the end point the message is received from.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Gets received recquest.
        /// </summary>
        public SIP_Request Request { get; private set; }
        #endregion

        #region Constructor

        public MulticastRecvdEventArgs(IPEndPoint remoteEP,SIP_Request request)
        {
            RemoteEndPoint = remoteEP;
            Request = request;
        }

        #endregion
    }    
}
