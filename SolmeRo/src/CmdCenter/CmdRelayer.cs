using System;
using System.Collections.Generic;
using BelsaRix.Ipc.Comm;
using BelsaRix.Ipc.NamedPipes;
using SolmeRo.Log;
using SolmeRo.Fdmp;
using SolmeRo.NORVEVO;
using System.Reflection;

namespace SolmeRo.CmdCenter
{
    public class CmdRelayer
    {
        public string ResponseData { get; private set; }

        /// <summary>
        /// For Phone to call directly
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string CmdReceive(string message)
        {
            CmdList cmdList = CmdList.Read(message);
            string response = null;
            if (cmdList != null)
            {
                #region parse xml list and execute command
                foreach (var item in cmdList)
                {
                    #region check if null class or method
                    if (item.ClassName == null || item.MethodName == null)
                    {
                        continue;
                    }
                    #endregion

                    #region initialize a command class for processing
                    object obj = null;
                    switch (item.ClassName)
                    {
                        case "SIPHandler":
                            obj = SIPHandler.Instance;
                            break;
                        case "Power":
                            obj = (new Power());
                            break;
                        case "FdmpHelper":
                            obj = FdmpHelper.GetInstance();
                            break;
                        case "RequestHandler":
                            obj = SIPHandler.Instance.ReqHandler;
                            break;
                    }//switch (item.ClassName)
                    #endregion

                    if (obj != null)
                    { //found
                        object ret = null;
                        MethodInfo method = obj.GetType().GetMethod(item.MethodName);
                        if (method != null)
                        { //method
                            object[] param = null;
                            if (item.Params != null && item.Params.Count > 0)
                            {
                                param = item.Params.ToArray();
                                ParameterInfo[] paramsTypes = method.GetParameters();
                                if (paramsTypes != null && paramsTypes.Length == 1)
                                {
                                    Type arg = paramsTypes[0].ParameterType;
                                    if (arg.IsGenericType)
                                        param = new object[] { item.Params };
                                }
                            }
                            try
                            {
                                ret = method.Invoke(obj, param);
                            }
                            catch (Exception ex)
                            {
                                Logger.Trace("System", ex.Message);
                            }
                        }//method

                        if (ret != null && response == null)
                        {
                            response = ret.ToString();
                        }
                    }
                }//foreach
                #endregion
            }

            return response ?? "200";
        }

        /// <summary>
        /// For Product Server
        /// </summary>
        /// <param name="pipe"></param>
        /// <param name="cmds"></param>
        /// <returns></returns>
        public bool CmdSend(string pipe, List<Cmd> cmds)
        {
            if (cmds == null || cmds.Count == 0)
                return false;

            bool waitResponse = true;

            #region caller may provide a group of commands, pass them to target process all-at-once
            CmdList list = new CmdList();
            foreach (var item in cmds)
            {
                list.Add(item);
            }
            #endregion

            do
            {
                #region open pipe
                IInterProcessConnection ipConnection = null;
                try
                {
                    ipConnection = new ClientPipeConnection(pipe, ".");
                    #region connect to pipe
                    ipConnection.Connect();
                    #endregion

                    #region command
                    ipConnection.Write(list.Write());
                    #endregion

                    ResponseData = ipConnection.Read();
                    if (ResponseData != null && ResponseData.Trim().Length > 0)
                    {
                        waitResponse = false;
                    }

                    #region close pipe
                    ipConnection.Close();
                    #endregion
                }
                catch
                {//failure
                    if (ipConnection != null)
                    {
                        ipConnection.Dispose();
                    }
                    break;
                }
                #endregion
            } while (waitResponse);

            return !waitResponse;
        }
    }
}
