using System;
using System.Threading;
using BelsaRix.Ipc.NamedPipes;

namespace PhonebookServer.DataAPI.NamedPipesInterface
{
    /// <summary>
    /// The pipe the web app drives the phonebook through (RENVIRA_PhonebookServer unless
    /// ComponentConfig.xml names another). One exchange per connection: the client writes one
    /// command list (CmdList XML) and reads one reply (CmdRelayer), framed by the web app's pipe
    /// transport (ServerPipeConnection: a 4-byte little-endian length and that many bytes of
    /// UTF-8). Under Mono the pipe is the Unix socket &lt;temp dir&gt;/CoreFxPipe_&lt;name&gt;.
    /// </summary>
    public class PipeServer
    {
        public const string DEFAULT_PIPE_NAME = "RENVIRA_PhonebookServer";

        /// <summary>
        /// Clients served at the same time.
        /// </summary>
        private const int INSTANCES = 4;

        /// <summary>
        /// Largest request accepted (pictures travel as base64).
        /// </summary>
        private const int MAX_MESSAGE = 32 * 1024 * 1024;

        private readonly object _lock = new object();

        private ServerPipeConnection[] _pipes = null;

        private volatile bool _running = false;

        public string PipeName { get; private set; }

        public PipeServer(string pipeName)
        {
            PipeName = string.IsNullOrEmpty(pipeName) ? DEFAULT_PIPE_NAME : pipeName;
        }

        /// <summary>
        /// Creates the pipe and serves it on background threads; throws when the pipe cannot be
        /// created.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running)
                    return;
                _pipes = new ServerPipeConnection[INSTANCES];
                for (int i = 0; i < INSTANCES; i++)
                {
                    // 0: the system's default buffer sizes
                    _pipes[i] = new ServerPipeConnection(PipeName, 0, 0, MAX_MESSAGE);
                }
                _running = true;
                for (int i = 0; i < INSTANCES; i++)
                {
                    ServerPipeConnection pipe = _pipes[i];
                    Thread thread = new Thread(() => Serve(pipe));
                    thread.IsBackground = true;
                    thread.Name = "PipeServer " + i;
                    thread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                if (_pipes == null)
                    return;
                foreach (ServerPipeConnection pipe in _pipes)
                {
                    try
                    {
                        pipe.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                _pipes = null;
            }
        }

        private void Serve(ServerPipeConnection pipe)
        {
            while (_running)
            {
                try
                {
                    pipe.Connect();
                }
                catch (Exception)
                {
                    // disposed by Stop
                    break;
                }
                try
                {
                    pipe.Write(CmdRelayer.CmdReceive(pipe.Read()));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("PhonebookServer: pipe " + PipeName + ": " + ex.Message);
                }
                finally
                {
                    try
                    {
                        pipe.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
