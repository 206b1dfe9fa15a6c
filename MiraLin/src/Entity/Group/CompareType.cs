namespace MiraLin.Entity.Group
{
    /// <summary>
    /// Explicit values keep stored comparison codes stable; note GTE is 3 and GT is 4.
    /// </summary>
    public enum CompareType
    { 
        /// <summary>
        /// 相等
        /// </summary>
        EQ = 0, 
        /// <summary>
        /// 小于
        /// </summary>
        LT = 1, 
        /// <summary>
        /// 小于等于
        /// </summary>
        LTE = 2, 
        /// <summary>
        /// 大于等于
        /// </summary>
        GTE = 3, 
        /// <summary>
        /// 大于
        /// </summary>
        GT = 4
    }
}
