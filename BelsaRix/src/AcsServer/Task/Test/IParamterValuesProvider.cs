/*
 * Supplies substitute parameter values for test runs, either per single parameter or by replacing
 * a whole SetParameterValues list.
 */
using BelsaRix.AcsServer.Struct;

namespace BelsaRix.AcsServer.Task.Test
{
    /// <summary>
    /// 将logClass测试中的上传参数值替换为指定数据
    /// </summary>
    public interface IParamterValuesProvider
    {
        /// <summary>
        /// Returns the value to use in place of the given parameter's value.
        /// </summary>
        object GetTestParamValue(ParameterValueStruct paramStatus);


        /// <summary>
        /// 替换Task中的SetParameterValuesRequest请求测试数据
        /// </summary>
        /// <param name="parameValues"></param>
        /// <returns></returns>
        ParameterValueStructList GetTestParamValues(ParameterValueStructList parameValues);
    };
}
