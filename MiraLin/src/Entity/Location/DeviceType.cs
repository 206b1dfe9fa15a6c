namespace MiraLin.Entity.Location
{
    /// <summary>
    /// Implicit values: EGS is 0 and PHONE 1, so order matters for stored data.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// 设备 产生于EGS范围
        /// </summary>
        EGS,
        /// <summary>
        /// 手机 可产生于Wifi范围所在位置, 优先级低于EGS单点
        /// </summary>
        PHONE, 
        TYPE_EGS = EGS
    }
}
