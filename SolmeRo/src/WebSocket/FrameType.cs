namespace SolmeRo.WebSocket
{
    /// <summary>
    /// Opcode values from the WebSocket protocol. 0x3 to 0x7 and 0xB to 0xF are reserved and have
    /// no member.
    /// </summary>
    public enum FrameType : byte
    {
        /// <summary>Denotes a continuation code</summary>
        Continuation = 0x0,

        /// <summary>Denotes a text code</summary>
        Text = 0x1,

        /// <summary>Denotes a binary code</summary>
        Binary = 0x2,

        /// <summary>Denotes a closing code</summary>
        Close = 0x8,

        /// <summary>Denotes a ping</summary>
        Ping = 0x9,

        /// <summary>Denotes a pong</summary>
        Pong = 0xA
    }
}
