using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using SolmeRo.WebSocket;
using SolmeRo.NORVEVO;
using SolmeRo.Utils;

namespace SolmeRo.Rtsp
{
    public class RtspHelper
    {
        private const int MAX_BMP = 5000;

        public Queue<Bitmap> BmpQueue { get; private set; }
        private bool _isPlaying = false;

        private List<IWebSocketConnection> _allSockets = null;
        private WebSocketServer _wsServer = null;

        private MainWindow _parent = null;

        public RtspHelper(MainWindow parent)
        {
            _parent = parent;
        }

        public void Setup(FlmConfigList flmCfgList, string renviraClientFile)
        {
            FlmConfig cfg = flmCfgList[0];
            string ws_server_ip = cfg.WebSocketSrv;
            int ws_server_port = NetworkUtil.GetAvailablePort();
            if (ws_server_ip == null)
            {
                ws_server_ip = NetworkUtil.GetSVRIP().ToString();
                cfg.WebSocketSrv = ws_server_ip;
            }

            _allSockets = new List<IWebSocketConnection>();
            _wsServer = new WebSocketServer("ws://" + ws_server_ip + ":" + ws_server_port);
            _wsServer.Start(socket =>
            {
                socket.OnOpen = () => { _allSockets.Add(socket); };
                socket.OnClose = () => { _allSockets.Remove(socket); };
                socket.OnMessage = message =>
                {
                    string[] values = message.Split(',');
                    if (values.Length == 4)
                        HandleCmdEvent(values[0], values[3]);
                };
            });

            cfg.WebSocketPort = ws_server_port;
            flmCfgList.Write(System.IO.Path.GetFullPath(renviraClientFile));
        }

        public void Teardown()
        {
            _wsServer.Dispose();
        }

        private void HandleCmdEvent(string cmd, string content)
        {
            if (cmd == "RTSP_START" && !_isPlaying)
            {
                _parent.StartRtspPlayer(content);
            }
            else if (cmd == "RTSP_STOP" && _isPlaying)
            {
                _isPlaying = false;
                _parent.StopRtspPlayer();
            }
        }

        public void GetCurrentFrame()
        {
            while (_isPlaying)
            {
                Bitmap bmp = _parent.RtspPlayerCtrl.GetCurrentFrame();
                if (bmp != null)
                {
                    lock (BmpQueue)
                    {
                        BmpQueue.Enqueue(bmp.Clone() as Bitmap);
                    }
                }

                #region 为确保队列长度不超过指定值
                if (BmpQueue.Count > MAX_BMP)
                {
                    lock (BmpQueue)
                    {
                        bmp = BmpQueue.Dequeue();
                        bmp.Dispose();
                    }
                }
                #endregion

                System.Threading.Thread.Sleep(100);
            }//while (_isPlaying)
        }

        public void GetBitmap()
        {
            while (_isPlaying)
            {
                #region 从队列中取出bmp，然后发送给其他模块
                if (BmpQueue != null && BmpQueue.Count > 0)
                {
                    Bitmap bmp = null;
                    lock (BmpQueue)
                    {
                        bmp = BmpQueue.Dequeue();
                    }

                    if (bmp != null)
                    {
                        #region send bmp via websocket
                        string base64 = BitmapToBase64String(bmp);
                        if (base64 != null)
                        {
                            _allSockets.ToList().ForEach(s => s.Send(base64));
                        }
                        #endregion
                        bmp.Dispose();
                    }
                }
                #endregion

                System.Threading.Thread.Sleep(1);
            }//while (_isPlaying)
        }

        private string BitmapToBase64String(Bitmap bmp)
        {
            string base64 = null;

            try
            {
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                byte[] imgBytes = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(imgBytes, 0, (int)ms.Length);
                ms.Close();
                base64 = Convert.ToBase64String(imgBytes);
            }
            catch
            { 
            }

            return base64;
        }

        public void StartStream()
        {
            _isPlaying = true;
            BmpQueue = new Queue<Bitmap>();
        }

        public void StopStream()
        {
            _isPlaying = false;
            _allSockets.ToList().ForEach(s => s.Send("RTSP_ERROR"));
        }

        public void StreamFail()
        {
            _isPlaying = false;
            _allSockets.ToList().ForEach(s => s.Send("RTSP_ERROR"));
        }
    }
}
