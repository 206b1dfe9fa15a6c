namespace MiraLin.Entity.Card
{
    /// <summary>
    /// Values are explicit, so stored numbers stay stable if members are reordered.
    /// </summary>
    public enum CardType
    {
        /// <summary>
        /// Guest.
        /// </summary>
        GUEST = 0,
        /// <summary>
        /// room organizer : hotel
        /// </summary>
        PROPRIETOR = 1,
    }
}
