using System;



namespace BelsaRix.Ipc.Cmd
{
    /// <summary>
    /// 远程调用命令返回实体
    /// </summary>
    [Serializable]
    public class CmdResponse
    {
        /// <summary>
        /// 状态
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// 返回对象JSON
        /// </summary>
        public string RespData { get; set; }
    }
}
