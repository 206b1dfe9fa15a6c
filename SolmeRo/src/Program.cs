using SolmeRo.CmdCenter;
using SolmeRo.Fdmp;
using SolmeRo.Log;
using BelsaRix.Ipc.NamedPipes;
using SolmeRo.NORVEVO;
using SolmeRo.Utils;

namespace SolmeRo
{
    /// <summary>
    /// The RENVIRA client of one account, started by the web app as "SolmeRo.exe &lt;FlmConfig.xml&gt;"
    /// from the account's folder. It serves its pipe until Power.ShutDown ends the process.
    /// </summary>
    class Program
    {
        private const int MAX_READ_BYTES = 1024 * 1024;

        static void Main(string[] args)
        {
            FlmConfig cfg = FlmConfigList.Read(args[0])[0];
            SIPHandler.GetInstance(cfg.UserId, cfg.UpdateDbEnable).Setup(cfg.SipPort);
            // Started whatever FdmpEnable says: the web app writes it false for every account.
            FdmpHelper.GetInstance().StartListener(cfg.UserId);
            SyslogServer.GetInstance(cfg.UserId).Setup();
            LogServer.GetInstance().Start();

            // One exchange per client: a framed CmdList in, the framed reply out, then the next.
            new ServerPipeConnection(cfg.PipeName, 4096, 4096, MAX_READ_BYTES).Serve(CmdRelayer.CmdReceive, ex => Logger.Trace("System", ex.Message));
        }
    }
}
