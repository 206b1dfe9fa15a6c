namespace SolmeRo.NORVEVO
{
    /// <summary>
    /// Values start at 1, so default(Priority) is 0 and matches no member.
    /// </summary>
    enum Priority
    {        
        LOW = 1,
        MID = 2,
        HIGH = 3,
    }
}
