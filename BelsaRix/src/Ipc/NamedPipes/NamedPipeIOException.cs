using BelsaRix.Ipc.Comm;

namespace BelsaRix.Ipc.NamedPipes
{
    /// <summary>
    /// Represents a named pipe IO error
    /// </summary>
    public class NamedPipeIOException : InterProcessIOException
    {
        /// <summary>
        /// Constructs a new NamedPipeIOException
        /// </summary>
        /// <param name="text">The exception message</param>
        public NamedPipeIOException(string text)
            : base(text) {
        }

        /// <summary>
        /// Constructs a new NamedPipeIOException with an underlying error code
        /// </summary>
        /// <param name="text">The exception message</param>
        /// <param name="errorCode">System error code</param>
        public NamedPipeIOException(string text, uint errorCode)
            : base(text) {
            this.ErrorCode = errorCode;

            // System error 2 (file not found) means no pipe of that name exists, so the server is
            // flagged unavailable. Other codes leave the flag unchanged.
            if(errorCode == 2) {
                this.IsServerAvailable = false;
            }
        }

        /// <summary>
        /// Lets the runtime rebuild the exception when it is deserialized.
        /// </summary>
        protected NamedPipeIOException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
        }
    }
}
