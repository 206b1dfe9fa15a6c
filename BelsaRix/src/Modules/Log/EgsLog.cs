/*
 * Carries one raw device log line and the MAC of the device that sent it, from EgsLogger's queue
 * to EgsLogServer.Record.
 */
namespace BelsaRix.Modules.Log
{
    public class EgsLog
    {
        /// <summary>
        /// 记录信息
        /// </summary>
        public string LogContent
        {
            get;
            set;
        }

        /// <summary>
        /// 分机mac（只接受xml连接的分机，http连接的忽略）
        /// </summary>
        public string Mac
        {
            get;
            set;
        }

    }
}
