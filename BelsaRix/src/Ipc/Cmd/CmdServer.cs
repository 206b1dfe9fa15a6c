using System.Threading;
using BelsaRix.Config;
using BelsaRix.Ipc.NamedPipes;
using BelsaRix.Modules.Log;

namespace BelsaRix.Ipc.Cmd
{
    /// <summary>
    /// The web app's pipe RENVIRA_SERVER: the helper programs send it command lists (NewDeviceList,
    /// DeviceOwnerChange), one exchange per connection, answered by CmdController.CmdReceive.
    /// </summary>
    public class CmdServer
    {
        public const string PIPE_NAME = "RENVIRA_SERVER";
        private const int MAX_READ_BYTES = 1024 * 1024;
        private static Thread _thread = null;

        public static void Start()
        {
            if (_thread != null)
                return;
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private static void Serve()
        {
            new ServerPipeConnection(PIPE_NAME, 4096, 4096, MAX_READ_BYTES).Serve(request => new CmdController().CmdReceive(request),
                ex => Logger.Trace("CmdControler", "Pipe Exception : " + ex.Message, false, LogType.WARN));
        }
    }
}
