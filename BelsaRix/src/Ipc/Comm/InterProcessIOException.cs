using System;

using System.Runtime.Serialization;


namespace BelsaRix.Ipc.Comm
{
    /// <summary>
    /// Represents an IO exception that occurs during an inter process communication.
    /// </summary>
    public class InterProcessIOException : Exception
    {
        /// <summary>
        /// Indicates if the server is still available.
        /// </summary>
        public bool IsServerAvailable = true;

        /// <summary>
        /// An error code.
        /// </summary>
        public uint ErrorCode = 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="text">An error description</param>
        public InterProcessIOException(string text)
            : base(text)
        {
        }

        /// <summary>
        /// Needed so the exception can be deserialized across boundaries; IsServerAvailable and
        /// ErrorCode are not written to the serialization info, so they return to their defaults.
        /// </summary>
        protected InterProcessIOException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
