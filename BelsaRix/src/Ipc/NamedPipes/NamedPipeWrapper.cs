using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using BelsaRix.Ipc.Comm;

namespace BelsaRix.Ipc.NamedPipes
{
    /// <summary>
    /// Named pipe operations on System.IO.Pipes. A PipeHandle carries a number that keys the open
    /// stream held here. Pipes run in byte mode (Mono has no message mode), so every message is
    /// framed: 4-byte little-endian length, then that many bytes (UTF-8 for text). Under Mono a
    /// pipe named X is the Unix socket &lt;temp dir&gt;/CoreFxPipe_X, so names must be plain.
    /// </summary>
    public static class NamedPipeWrapper
    {
        private const int CONNECT_TIMEOUT = 1000;
        private const int STALE_CHECK_TIMEOUT = 200;
        private const int HEADER_SIZE = 4;
        private const string UNIX_PIPE_PREFIX = "CoreFxPipe_";

        // System error codes carried by NamedPipeIOException.ErrorCode.
        private const uint ERROR_FILE_NOT_FOUND = 2;
        private const uint ERROR_INVALID_HANDLE = 6;
        private const uint ERROR_BROKEN_PIPE = 109;
        private const uint ERROR_PIPE_BUSY = 231;
        private const uint ERROR_MORE_DATA = 234;

        private static readonly object _lock = new object();
        private static readonly Dictionary<int, PipeStream> _streams = new Dictionary<int, PipeStream>();
        private static int _lastHandle = 0;

        /// <summary>
        /// Creates one server instance of the pipe (more instances of the same name may be
        /// created). The secure flag has no effect here: access to the socket file follows its
        /// file mode, and all programs run as the same user.
        /// </summary>
        public static PipeHandle Create(string name, uint outBuffer, uint inBuffer, bool secure)
        {
            PipeHandle handle = new PipeHandle(NextHandle(), InterProcessConnectionState.Creating);
            try
            {
                NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None,
                    ToBufferSize(inBuffer), ToBufferSize(outBuffer));
                Register(handle, server);
                handle.State = InterProcessConnectionState.Created;
                return handle;
            }
            catch (Exception ex)
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Error creating named pipe " + name + ": " + ex.Message, ErrorCodeOf(ex));
            }
        }

        /// <summary>
        /// Server side: blocks until a client connects to this instance.
        /// </summary>
        public static void Connect(PipeHandle handle)
        {
            NamedPipeServerStream server = GetStream(handle) as NamedPipeServerStream;
            if (server == null)
                throw new NamedPipeIOException("Not a server pipe handle.", ERROR_INVALID_HANDLE);
            handle.State = InterProcessConnectionState.WaitingForClient;
            try
            {
                server.WaitForConnection();
                handle.State = InterProcessConnectionState.ConnectedToClient;
            }
            catch (Exception ex)
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Error waiting for a pipe client: " + ex.Message, ErrorCodeOf(ex));
            }
        }

        /// <summary>
        /// Server side: drops the current client; Connect can then wait for the next one.
        /// </summary>
        public static void Disconnect(PipeHandle handle)
        {
            NamedPipeServerStream server = GetStream(handle) as NamedPipeServerStream;
            if (server == null)
                throw new NamedPipeIOException("Not a server pipe handle.", ERROR_INVALID_HANDLE);
            handle.State = InterProcessConnectionState.Disconnecting;
            try
            {
                if (server.IsConnected)
                    server.Disconnect();
                handle.State = InterProcessConnectionState.Disconnected;
            }
            catch (Exception ex)
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Error disconnecting pipe: " + ex.Message, ErrorCodeOf(ex));
            }
        }

        /// <summary>
        /// Client side: connects to the pipe on the server ("." is this machine). Fails at once
        /// with error 2 (server unavailable) when no such pipe exists or nothing listens on it.
        /// </summary>
        public static PipeHandle ConnectToPipe(string name, string server)
        {
            PipeHandle handle = new PipeHandle(NextHandle(), InterProcessConnectionState.ConnectingToServer);
            if (string.IsNullOrEmpty(name))
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Empty pipe name.", ERROR_FILE_NOT_FOUND);
            }
            if (IsUnix() && IsLocal(server) && !File.Exists(GetUnixPipePath(name)))
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Pipe " + name + " does not exist.", ERROR_FILE_NOT_FOUND);
            }
            NamedPipeClientStream client = null;
            try
            {
                client = new NamedPipeClientStream(IsLocal(server) ? "." : server, name, PipeDirection.InOut, PipeOptions.None);
                client.Connect(CONNECT_TIMEOUT);
            }
            catch (Exception ex)
            {
                if (client != null)
                    client.Dispose();
                handle.State = InterProcessConnectionState.Error;
                // A pipe that exists but does not accept in time has no server behind it (a Unix
                // socket queues clients of a busy server instead of refusing them).
                uint code = ex is TimeoutException ? ERROR_FILE_NOT_FOUND : ErrorCodeOf(ex);
                throw new NamedPipeIOException("Unable to connect to pipe " + name + ": " + ex.Message, code);
            }
            Register(handle, client);
            handle.State = InterProcessConnectionState.ConnectedToServer;
            return handle;
        }

        /// <summary>
        /// ConnectToPipe without the exception: false (and a handle in state Error) on failure.
        /// </summary>
        public static bool TryConnectToPipe(string name, string server, out PipeHandle handle)
        {
            try
            {
                handle = ConnectToPipe(name, server);
                return true;
            }
            catch (NamedPipeIOException)
            {
                handle = new PipeHandle(-1, InterProcessConnectionState.Error);
                return false;
            }
        }

        /// <summary>
        /// Reads one message and decodes it as UTF-8.
        /// </summary>
        public static string Read(PipeHandle handle, int maxBytes)
        {
            byte[] bytes = ReadBytes(handle, maxBytes);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads one framed message; blocks until it has fully arrived. A pipe closed by the
        /// other end fails with error 109; a message longer than maxBytes (when above 0) fails
        /// with error 234.
        /// </summary>
        public static byte[] ReadBytes(PipeHandle handle, int maxBytes)
        {
            PipeStream stream = GetStream(handle);
            handle.State = InterProcessConnectionState.Reading;
            byte[] header = ReadExactly(handle, stream, HEADER_SIZE);
            int length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            if (length < 0 || (maxBytes > 0 && length > maxBytes))
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Pipe message of " + (uint)length + " bytes exceeds the limit of " + maxBytes + ".", ERROR_MORE_DATA);
            }
            byte[] data = ReadExactly(handle, stream, length);
            handle.State = InterProcessConnectionState.ReadData;
            return data;
        }

        /// <summary>
        /// Writes the text as one UTF-8 message (null is sent as an empty message).
        /// </summary>
        public static void Write(PipeHandle handle, string text)
        {
            WriteBytes(handle, Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// Writes one framed message: length prefix and payload in a single write.
        /// </summary>
        public static void WriteBytes(PipeHandle handle, byte[] bytes)
        {
            PipeStream stream = GetStream(handle);
            if (bytes == null)
                bytes = new byte[0];
            byte[] frame = new byte[HEADER_SIZE + bytes.Length];
            frame[0] = (byte)bytes.Length;
            frame[1] = (byte)(bytes.Length >> 8);
            frame[2] = (byte)(bytes.Length >> 16);
            frame[3] = (byte)(bytes.Length >> 24);
            Buffer.BlockCopy(bytes, 0, frame, HEADER_SIZE, bytes.Length);
            try
            {
                handle.State = InterProcessConnectionState.Writing;
                stream.Write(frame, 0, frame.Length);
                handle.State = InterProcessConnectionState.WroteData;
                handle.State = InterProcessConnectionState.Flushing;
                stream.Flush();
                handle.State = InterProcessConnectionState.FlushedData;
            }
            catch (Exception ex)
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Error writing to pipe: " + ex.Message, ERROR_BROKEN_PIPE);
            }
        }

        /// <summary>
        /// Closes the stream behind the handle; closing an unknown or closed handle does nothing.
        /// </summary>
        public static void Close(PipeHandle handle)
        {
            if (handle == null)
                return;
            PipeStream stream = null;
            lock (_lock)
            {
                int key = handle.Handle.ToInt32();
                if (_streams.TryGetValue(key, out stream))
                    _streams.Remove(key);
            }
            if (stream == null)
                return;
            handle.State = InterProcessConnectionState.Closing;
            try
            {
                stream.Dispose();
            }
            catch
            {
            }
            handle.State = InterProcessConnectionState.Closed;
        }

        /// <summary>
        /// Deletes the socket file of a local pipe nobody listens on any more (left behind by a
        /// process that exited without closing its pipe). True when no such file remains.
        /// </summary>
        internal static bool RemoveStalePipe(string name)
        {
            if (!IsUnix() || string.IsNullOrEmpty(name))
                return true;
            string path = GetUnixPipePath(name);
            if (!File.Exists(path))
                return true;
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.None))
                {
                    client.Connect(STALE_CHECK_TIMEOUT);
                }
                return false;
            }
            catch (TimeoutException)
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        private static byte[] ReadExactly(PipeHandle handle, PipeStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            try
            {
                while (offset < count)
                {
                    int read = stream.Read(buffer, offset, count - offset);
                    if (read <= 0)
                        break;
                    offset += read;
                }
            }
            catch (Exception ex)
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Error reading from pipe: " + ex.Message, ERROR_BROKEN_PIPE);
            }
            if (offset < count)
            {
                handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("The pipe was closed before the whole message was read.", ERROR_BROKEN_PIPE);
            }
            return buffer;
        }

        private static PipeStream GetStream(PipeHandle handle)
        {
            PipeStream stream = null;
            if (handle != null)
            {
                lock (_lock)
                {
                    _streams.TryGetValue(handle.Handle.ToInt32(), out stream);
                }
            }
            if (stream == null)
            {
                if (handle != null)
                    handle.State = InterProcessConnectionState.Error;
                throw new NamedPipeIOException("Invalid or closed pipe handle.", ERROR_INVALID_HANDLE);
            }
            return stream;
        }

        private static void Register(PipeHandle handle, PipeStream stream)
        {
            lock (_lock)
            {
                _streams[handle.Handle.ToInt32()] = stream;
            }
        }

        private static int NextHandle()
        {
            int next;
            do
            {
                next = Interlocked.Increment(ref _lastHandle);
            } while (next <= 0);
            return next;
        }

        private static int ToBufferSize(uint size)
        {
            return size > int.MaxValue ? int.MaxValue : (int)size;
        }

        private static uint ErrorCodeOf(Exception ex)
        {
            if (ex is TimeoutException)
                return ERROR_PIPE_BUSY;
            if (ex is IOException && ex.Message != null && ex.Message.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0)
                return ERROR_PIPE_BUSY;
            if (ex is IOException)
                return ERROR_BROKEN_PIPE;
            return (uint)(ex.HResult & 0xFFFF);
        }

        private static bool IsLocal(string server)
        {
            return string.IsNullOrEmpty(server) || server == "." || server.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUnix()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
        }

        private static string GetUnixPipePath(string name)
        {
            return Path.Combine(Path.GetTempPath(), UNIX_PIPE_PREFIX + name);
        }
    }
}
