using System.Collections.Generic;

namespace SolmeRo.WebSocket
{
    /// <summary>
    /// The handler interface.
    /// </summary>
    public interface IHandler
    {
        #region methods
        /// <summary>
        /// Create a handshake
        /// </summary>
        /// <param name="subProtocol">The protocol to accept. This defaults to null.</param>
        /// <returns>An array of handshake bytes.</returns>
        byte[] CreateHandshake(string subProtocol = null);

        /// <summary>
        /// Receive for processing.
        /// </summary>
        /// <param name="data">The data</param>
        void Receive(IEnumerable<byte> data);

        /// <summary>
        /// Frames a text packet
        /// </summary>
        /// <param name="text">The text, must not be null</param>
        /// <returns>The frame bytes.</returns>
        byte[] FrameText(string text);

        /// <summary>
        /// Frames a binary packet
        /// </summary>
        /// <param name="bytes">The bytes, must not be null</param>
        /// <returns>The frame bytes.</returns>
        byte[] FrameBinary(byte[] bytes);

        /// <summary>
        /// Frames a ping packet
        /// </summary>
        /// <param name="bytes">The bytes, must not be null</param>
        /// <returns>The frame bytes.</returns>
        byte[] FramePing(byte[] bytes);

        /// <summary>
        /// Frames a pong packet
        /// </summary>
        /// <param name="bytes">The bytes, must not be null</param>
        /// <returns>The frame bytes.</returns>
        byte[] FramePong(byte[] bytes);

        /// <summary>
        /// Frames a close packet
        /// </summary>
        /// <param name="code">The code</param>
        /// <returns>The frame bytes.</returns>
        byte[] FrameClose(int code);
        #endregion
    }
}
