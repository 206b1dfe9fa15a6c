/*
 * Three notification states valued 0 to 2; Valid is an alias of VALID (1).
 */
namespace MiraLin.Entity.Notification
{
    public enum NotifyState
    {
        OVERDUED = 0, //已经过期
        VALID = 1, //已经发布，并已过开始时间
        UNSTARTED = 2, //已经发布，还未过开始时间
        Valid = VALID
    }
}
