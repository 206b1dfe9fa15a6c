/*
 * Two mac kinds: Range shares RANGE's value 0, and MAC shares MESSY's value 1.
 */
namespace MiraLin.Entity.Location
{
    public enum MacType
    {
        RANGE,//范围
        MESSY,//散乱
        Range = RANGE,
        MAC = MESSY
    }
}
