// Part of the RecordServer stand-in (see Program.cs): stands in for the maker's RecordServer.exe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelsaRix.Ipc.NamedPipes;
using PhonebookServer.DataAPI.NamedPipesInterface;

namespace RecordServer
{
    /// <summary>
    /// The component pipe: one exchange per connection, the client writes one command list
    /// (CmdList XML) and reads one reply, framed by the web app's pipe transport
    /// (ServerPipeConnection: a 4-byte little-endian length and that many bytes of UTF-8).
    /// Replies: the result as text, "True" after ShutDown... "False" for an unknown command, wrong
    /// arguments or a failure.
    /// </summary>
    public class PipeServer
    {
        private const int INSTANCES = 2;
        private const int MAX_MESSAGE = 4 * 1024 * 1024;
        private const string FAILED = "False";

        private readonly string _pipeName;

        public PipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            List<ServerPipeConnection> pipes = new List<ServerPipeConnection>();
            for (int i = 0; i < INSTANCES; i++)
            {
                // 0: the system's default buffer sizes
                pipes.Add(new ServerPipeConnection(_pipeName, 0, 0, MAX_MESSAGE));
            }
            foreach (ServerPipeConnection pipe in pipes)
            {
                Thread thread = new Thread(() => Serve(pipe));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void Serve(ServerPipeConnection pipe)
        {
            pipe.Serve(Dispatch, ex => Console.Error.WriteLine("RecordServer: pipe " + _pipeName + ": " + ex.Message));
        }

        private static string Dispatch(string message)
        {
            CmdList list;
            try
            {
                list = CmdList.Read(message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RecordServer: unreadable command list: " + ex.Message);
                return FAILED;
            }
            foreach (Cmd cmd in list)
            {
                if (cmd.ClassName == null || cmd.MethodName == null)
                    continue;
                List<object> args = cmd.Params ?? new List<object>();
                try
                {
                    return Execute(cmd.ClassName, cmd.MethodName, args);
                }
                catch (Exception ex)
                {
                    // wrong argument types or count, or a file error
                    Console.Error.WriteLine("RecordServer: " + cmd.ClassName + "." + cmd.MethodName + ": " + ex.Message);
                    return FAILED;
                }
            }
            return FAILED;
        }

        private static string Execute(string className, string methodName, List<object> args)
        {
            if (className == "Power")
            {
                switch (methodName)
                {
                    case "CheckOnline":
                        return "True";
                    case "ShutDown":
                        Environment.Exit(Environment.ExitCode);
                        return "True";
                }
                return FAILED;
            }
            if (className != "AudioInfoHandler")
                return FAILED;
            AudioInfoHandler handler = new AudioInfoHandler();
            switch (methodName)
            {
                case "GetAudiosByPage":
                    return handler.GetAudiosByPage((string)args[0], ToInt(args[1]));
                case "GetDeviceMacByPage":
                    return handler.GetDeviceMacByPage(ToInt(args[0]));
                case "CountAudio4Device":
                    return handler.CountAudio4Device((string)args[0]).ToString();
                case "DeleteAudios":
                    // the ids come as one list argument (or as the arguments themselves)
                    List<object> ids = args.Count == 1 && args[0] is IList ? ((IList)args[0]).Cast<object>().ToList() : args;
                    return handler.DeleteAudios(ids) ? "True" : FAILED;
            }
            return FAILED;
        }

        private static int ToInt(object value)
        {
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
