using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PhonebookServer.DataAPI.NamedPipesInterface
{
    /// <summary>
    /// The pipe the web app drives the phonebook through (RENVIRA_PhonebookServer unless
    /// ComponentConfig.xml names another). One exchange per connection: the client writes one
    /// command list (CmdList XML) and reads one reply (CmdRelayer); each message is framed as a
    /// 4-byte little-endian length and that many bytes of UTF-8. Under Mono the pipe is the Unix
    /// socket &lt;temp dir&gt;/CoreFxPipe_&lt;name&gt;.
    /// </summary>
    public class PipeServer
    {
        public const string DEFAULT_PIPE_NAME = "RENVIRA_PhonebookServer";

        /// <summary>
        /// Clients served at the same time.
        /// </summary>
        private const int INSTANCES = 4;

        /// <summary>
        /// Largest request accepted (pictures travel as base64).
        /// </summary>
        private const int MAX_MESSAGE = 32 * 1024 * 1024;

        private const int HEADER_SIZE = 4;

        private readonly object _lock = new object();

        private NamedPipeServerStream[] _streams = null;

        private volatile bool _running = false;

        public string PipeName { get; private set; }

        public PipeServer(string pipeName)
        {
            PipeName = string.IsNullOrEmpty(pipeName) ? DEFAULT_PIPE_NAME : pipeName;
        }

        /// <summary>
        /// Creates the pipe and serves it on background threads; throws when the pipe cannot be
        /// created.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running)
                    return;
                _streams = new NamedPipeServerStream[INSTANCES];
                for (int i = 0; i < INSTANCES; i++)
                {
                    _streams[i] = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
                }
                _running = true;
                for (int i = 0; i < INSTANCES; i++)
                {
                    NamedPipeServerStream stream = _streams[i];
                    Thread thread = new Thread(() => Serve(stream));
                    thread.IsBackground = true;
                    thread.Name = "PipeServer " + i;
                    thread.Start();
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                if (_streams == null)
                    return;
                foreach (NamedPipeServerStream stream in _streams)
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                _streams = null;
            }
        }

        private void Serve(NamedPipeServerStream stream)
        {
            while (_running)
            {
                try
                {
                    stream.WaitForConnection();
                }
                catch (Exception)
                {
                    // disposed by Stop
                    break;
                }
                try
                {
                    string request = ReadMessage(stream);
                    string reply = CmdRelayer.CmdReceive(request);
                    WriteMessage(stream, reply);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("PhonebookServer: pipe " + PipeName + ": " + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (stream.IsConnected)
                            stream.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static string ReadMessage(Stream stream)
        {
            byte[] header = ReadExactly(stream, HEADER_SIZE);
            int length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            if (length < 0 || length > MAX_MESSAGE)
                throw new IOException("Pipe message of " + (uint)length + " bytes refused.");
            return Encoding.UTF8.GetString(ReadExactly(stream, length));
        }

        private static void WriteMessage(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            byte[] frame = new byte[HEADER_SIZE + bytes.Length];
            frame[0] = (byte)bytes.Length;
            frame[1] = (byte)(bytes.Length >> 8);
            frame[2] = (byte)(bytes.Length >> 16);
            frame[3] = (byte)(bytes.Length >> 24);
            Buffer.BlockCopy(bytes, 0, frame, HEADER_SIZE, bytes.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new IOException("The pipe was closed before the whole message was read.");
                offset += read;
            }
            return buffer;
        }
    }
}
