using System;
using System.Collections.Generic;


namespace BelsaRix.Ipc.Cmd
{
    /// <summary>
    /// 远程调用命令实体
    /// </summary>
    [Serializable]
    public class Cmd
    {
        /// <summary>
        /// 类名
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// 方法名
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        public List<object> Params { get; set; }
    }
}
