/*
 * Hosts an HTTP endpoint on port 15000 under /rpc/ and hands authenticated requests to RpcService.
 * The constructor probes the port and sets RpcUrl only when the port is free. Start opens an
 * HttpListener, and each callback re-arms BeginGetContext so requests keep being accepted. Each
 * request's Basic Authorization header is decoded to a user name and password. The password is
 * compared with the stored account, which also must not be a limited agent; anything else gets a
 * 500 reply.
 */
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.Network;
using BelsaRix.Modules.Rpc.Service;
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace BelsaRix.Modules.Rpc
{
    public class RpcListener
    {
        /// <summary>
        /// Static, so all instances share one listener, and Stop on any instance closes it.
        /// </summary>
        private static HttpListener _listener = null;
        private const string BASIC = "Basic";
        private const string AUTHORIZATION = "Authorization";
        private const int PORT = 15000;
        public string RpcUrl
        {
            get; set;
        }
        private bool _portValid = false;

        public RpcListener()
        {
            CheckPort();
            // When the port could not be secured, RpcUrl stays null and Start does nothing.
            if (_portValid)
                RpcUrl = "http://*:" + PORT + "/rpc/";
        }

        /// <summary>
        /// 端口检测
        /// </summary>
        private void CheckPort()
        {
            //尝试循环10次，每次等待100毫秒
            for (int MAX_TRY = 10, LOOP = 0; LOOP < MAX_TRY; LOOP++)
            {
                // LOOP > 5 holds for attempts 6 to 9, so processes are killed only on the last
                // four tries. Each failed try waits 100 ms, so probing takes about one second at
                // most.
                if (LOOP > MAX_TRY / 2)    //大于5次，开始杀掉占用的进程PID
                    PortUtil.KillDirtyProcesses();
                if (!PortUtil.PortInUse(PORT))
                {
                    _portValid = true;
                    break;
                }
                else
                    PortUtil.ForceKeep(PORT);   //尝试强行占用端口
                Thread.Sleep(100);
            }
            Logger.Trace("RpcService", "Port valid:" + _portValid.ToString(), false);
        }

        public void Start()
        {
            if (_portValid)
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add(RpcUrl);
                _listener.Start();
                // The listener is passed as state so the callback can read it back.
                _listener.BeginGetContext(new AsyncCallback(ProcessRequest), _listener);
                Logger.Trace("RpcService", "Rpc service start", false);
                Logger.Trace("RpcService", "Rpc url is " + RpcUrl, false);
            }
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener.Abort();
                _listener = null;
            }
        }

        private void ProcessRequest(IAsyncResult result)
        {
            HttpListener listener = (result.AsyncState as HttpListener);
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                // The next accept is armed before this request is handled, so another request can
                // arrive meanwhile. Once Stop disposes the listener, the exceptions below end the
                // chain.
                listener.BeginGetContext(new AsyncCallback(ProcessRequest), listener);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            // Runs on the callback thread.
            ParseRequest(context);
        }

        private void ParseRequest(HttpListenerContext context)
        {
            //鉴权逻辑
            var value = context.Request.Headers[AUTHORIZATION];
            // A missing or malformed header gives a null model; the check below then fails and the
            // reply is "Authorization error".
            LoginModel model = ParseAuthorizationToLoginModel(value);
            try
            {
                //帐号逻辑
                var entity = new MiraLin.Entity.Account.AccountProxy().GetAccount(model?.UserName);
                //分销商权限判断逻辑
                if (model != null && entity != null && !new AccountHandler().UserIsLimitAgent(entity.IdString)
                    && entity.Password == model.Password)
                {
                    // A new RpcService is created for each request and given the matched account.
                    RpcService service = new RpcService();
                    service.Account = entity;
                    service.ProcessRequest(context);
                }
                else
                {
                    Error(context, "Authorization error");
                }
            }
            catch (Exception ex)
            {
                Error(context, ex.Message);
            }

        }

        /// <summary>
        /// Contains and Replace act on "Basic" anywhere in the header. Example: "Basic dTpw"
        /// decodes to "u:p". A password containing ':' splits into three parts and is rejected.
        /// </summary>
        private LoginModel ParseAuthorizationToLoginModel(string authorization)
        {
            if (authorization != null && authorization.Trim() != string.Empty
                && authorization.Contains(BASIC))
            {
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(authorization.Replace(BASIC, "").Trim());
                }
                catch (FormatException)
                {
                    return null;
                }
                string value = Encoding.UTF8.GetString(bytes);
                string[] keyValue = value?.Split(new char[] { ':' });
                if (keyValue != null && keyValue.Length == 2)
                {
                    string username = keyValue[0].Trim();
                    string password = keyValue[1].Trim();
                    return new LoginModel()
                    {
                        UserName = username,
                        Password = password
                    };
                }
            }
            return null;
        }

        private void Error(HttpListenerContext context, string errorMessage)
        {
            // Authorization failures and processing exceptions both answer with status 500.
            context.Response.StatusCode = 500;
            context.Response.StatusDescription = ToStatusDescription(errorMessage);
            context.Response.Close();
        }

        /// <summary>
        /// Keeps only printable ASCII (32–126) and replaces every other character, including
        /// non-ASCII letters, with a space. A null message gives an empty description.
        /// </summary>
        private static string ToStatusDescription(string message)
        {
            var builder = new StringBuilder();
            foreach (char c in message ?? string.Empty)
                builder.Append(c >= 32 && c < 127 ? c : ' ');
            return builder.ToString();
        }
    }
}
