namespace PhonebookServer.Utils
{
    /// <summary>
    /// Kind of a contact's picture (DirectoryEntryHandler.SetContactImage's type argument).
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        /// the contact's photo
        /// </summary>
        Photo = 0,
        /// <summary>
        /// a door-camera capture
        /// </summary>
        Capture = 1
    }
}
