using SolmeRo.InterProcessComm;

namespace SolmeRo.NamedPipes
{
    /// <summary>
    /// A named pipe IO error with its system error code; code 2 (no such pipe) marks the server
    /// unavailable.
    /// </summary>
    public class NamedPipeIOException : InterProcessIOException
    {
        public NamedPipeIOException(string text, uint errorCode)
            : base(text)
        {
            this.ErrorCode = errorCode;
            if (errorCode == 2)
            {
                this.IsServerAvailable = false;
            }
        }
    }
}
