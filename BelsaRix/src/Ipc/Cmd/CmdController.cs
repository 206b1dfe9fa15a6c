using System;
using System.Collections.Generic;
using BelsaRix.Config;
using BelsaRix.Core;
using BelsaRix.Ipc.Comm;
using BelsaRix.Ipc.NamedPipes;
using BelsaRix.Modules.Log;

namespace BelsaRix.Ipc.Cmd
{
    public class CmdController
    {
        public string ResponseData{ get; private set; }
        public delegate void DeviceOwnerChangeHandler(string newOwnerId, List<String> macList);
        public static event DeviceOwnerChangeHandler DeviceOwnerChangeEvent;
        /// <summary>
        /// Returns true only after a non-blank reply; ResponseData keeps the last reply read.
        /// </summary>
        public bool CmdSend(string pipe,List<Cmd> cmds)
        {

            // A null or empty list is refused before any pipe is opened.
            if (cmds == null || cmds.Count == 0) return false;
            var connectedOrWaiting = true;
            var _cmds = new CmdList();
            foreach (Cmd _cmd in cmds)
            {
                _cmds.Add(_cmd);
            }
            // Connect, write and read repeat as long as the reply is null or whitespace; there is
            // no limit on attempts.
            do
            {
                IInterProcessConnection clientConnection = null;
                try
                {
                    clientConnection = new ClientPipeConnection(pipe, ".");
                    clientConnection.Connect();
                    clientConnection.Write(_cmds.Write());              
                    ResponseData = clientConnection.Read();
                    if (ResponseData != null && ResponseData.Trim().Length > 0)
                    {
                        connectedOrWaiting = false;
                    }
                    // Skipped when an exception is thrown; the catch disposes the connection
                    // instead.
                    clientConnection.Close();
                }
                catch
                {
                    if (clientConnection != null)
                    {
                        clientConnection.Dispose();
                    }
                    // Leaves connectedOrWaiting true, so any failure returns false.
                    break;
                }
            } while (connectedOrWaiting);

            return !connectedOrWaiting;
        }

        public string CmdReceive(string message)
        {
            try
            {
                var cmdLists = new CmdList().Read(message);
                if (cmdLists != null)
                {
                    foreach (var cmd in cmdLists)
                    {
                        if (cmd.ClassName == null || cmd.MethodName == null) continue;
                        switch (cmd.MethodName)
                        {
                            case "DeviceOwnerChange":
                                var macList = new List<String>();
                                cmd.Params.ForEach(p => { macList.Add(p.ToString()); });
                                // ClassName carries the new owner id; the parameters are the MAC
                                // list.
                                DeviceOwnerChangeEvent?.Invoke(cmd.ClassName, macList);
                                break;
                            case "NewDeviceList":
                                // A missing or empty parameter list is ignored.
                                if (cmd.Params != null && cmd.Params.Count>0)
                                {
                                    var _macList = new List<String>();
                                    cmd.Params.ForEach(p => { _macList.Add(p.ToString()); });
                                    Manage.Instance.NewDevices(_macList);
                                }
                                break;
                        }
                    }
                }
                
                // Also returned for a null message or when no command matched.
                return "200";
            }
            catch (Exception ex)
            {
                Logger.Trace("CmdControler", "Cmd Exception : " + ex.Message + Environment.NewLine + "Cmd Exception : " + ex.StackTrace, false, LogType.WARN);
                // Commands handled before the exception are not undone.
                return "0";
            }
        }

    }
}
