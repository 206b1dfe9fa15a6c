namespace MiraLin.Entity.Account
{
    /// <summary>
    /// Administrator is 0, User 1 and Guest 2; changing these changes stored numbers. The web
    /// app's names follow: the top account (SUPERADMIN, ADMINISTRATOR, ACCOUNT_PRIZE_HIGH) is the
    /// Administrator, and the lower ranks come after in menu order (a higher value is a lower rank).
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
        Guest,
        SUPERADMIN = Administrator,
        ADMINISTRATOR = Administrator,
        ACCOUNT_PRIZE_HIGH = Administrator,
        ADMIN = 3,
        ADVANCED_USER = 4,
        SUPER_USER = 5,
        DOMAIN = 6,
        AGENT = 7,
        NORMAL = 8
    }
}
