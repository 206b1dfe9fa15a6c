using System;
using System.Runtime.Serialization;

namespace SolmeRo.InterProcessComm
{
    /// <summary>
    /// Carries a pipe error; callers set IsServerAvailable and ErrorCode after construction,
    /// otherwise they stay true and 0.
    /// </summary>
    public class InterProcessIOException : Exception
    {
        /// <summary>
        /// Set to false when server is not responding to pipe connection.
        /// </summary>
        public bool IsServerAvailable = true;
        /// <summary>
        /// Specific Error code.
        /// </summary>
        public UInt32 ErrorCode = 0;

        public InterProcessIOException(String text) :
            base(text)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt when it is deserialized.
        /// </summary>
        protected InterProcessIOException(SerializationInfo info, StreamingContext context)
        : base(info, context)
        {

        }
    }    
}
