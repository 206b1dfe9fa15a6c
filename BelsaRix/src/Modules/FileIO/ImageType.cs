namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// Kind of an uploaded image; it names the stored file, so each owner keeps one of each.
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        /// The account's custom logo.
        /// </summary>
        LOGO
    }
}
