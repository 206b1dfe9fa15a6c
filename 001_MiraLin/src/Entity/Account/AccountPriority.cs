namespace MiraLin.Entity.Account
{
    /// <summary>
    /// No explicit values, so Administrator is 0, User 1 and Guest 2; reordering changes stored
    /// numbers.
    /// </summary>
    public enum AccountPriority
    {
        /// <summary>
        /// Administrator.
        /// </summary>
        Administrator, 
        /// <summary>
        /// Normal user.
        /// </summary>
        User, 
        /// <summary>
        /// Guest.
        /// </summary>
        Guest
    }
}
