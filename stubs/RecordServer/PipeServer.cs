using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace RecordServer
{
    [Serializable]
    public class Cmd
    {
        public string ClassName { get; set; }

        public string MethodName { get; set; }

        public List<object> Params { get; set; }
    }

    [Serializable]
    public class CmdList : BindingList<Cmd>
    {
    }

    /// <summary>
    /// The component pipe: one exchange per connection, the client writes one command list
    /// (CmdList XML) and reads one reply; each message is a 4-byte little-endian length and that
    /// many bytes of UTF-8. Replies: the result as text, "True" after ShutDown... "False" for an
    /// unknown command, wrong arguments or a failure.
    /// </summary>
    public class PipeServer
    {
        private const int INSTANCES = 2;
        private const int MAX_MESSAGE = 4 * 1024 * 1024;
        private const string FAILED = "False";

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(CmdList));

        private readonly string _pipeName;

        public PipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            List<NamedPipeServerStream> streams = new List<NamedPipeServerStream>();
            for (int i = 0; i < INSTANCES; i++)
            {
                streams.Add(new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None));
            }
            foreach (NamedPipeServerStream stream in streams)
            {
                Thread thread = new Thread(() => Serve(stream));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void Serve(NamedPipeServerStream stream)
        {
            while (true)
            {
                stream.WaitForConnection();
                try
                {
                    string reply = Dispatch(ReadMessage(stream));
                    WriteMessage(stream, reply);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("RecordServer: pipe " + _pipeName + ": " + ex.Message);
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

        private static string Dispatch(string message)
        {
            CmdList list;
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(message)), settings))
                {
                    list = (CmdList)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RecordServer: unreadable command list: " + ex.Message);
                return FAILED;
            }
            foreach (Cmd cmd in list)
            {
                if (cmd.ClassName == null || cmd.MethodName == null)
                    continue;
                List<object> args = cmd.Params ?? new List<object>();
                try
                {
                    return Execute(cmd.ClassName, cmd.MethodName, args);
                }
                catch (Exception ex)
                {
                    // wrong argument types or count, or a file error
                    Console.Error.WriteLine("RecordServer: " + cmd.ClassName + "." + cmd.MethodName + ": " + ex.Message);
                    return FAILED;
                }
            }
            return FAILED;
        }

        private static string Execute(string className, string methodName, List<object> args)
        {
            if (className == "Power")
            {
                switch (methodName)
                {
                    case "CheckOnline":
                        return "True";
                    case "ShutDown":
                        Environment.Exit(Environment.ExitCode);
                        return "True";
                }
                return FAILED;
            }
            if (className != "AudioInfoHandler")
                return FAILED;
            AudioInfoHandler handler = new AudioInfoHandler();
            switch (methodName)
            {
                case "GetAudiosByPage":
                    return handler.GetAudiosByPage((string)args[0], ToInt(args[1]));
                case "GetDeviceMacByPage":
                    return handler.GetDeviceMacByPage(ToInt(args[0]));
                case "CountAudio4Device":
                    return handler.CountAudio4Device((string)args[0]).ToString();
                case "DeleteAudios":
                    // the ids come as one list argument (or as the arguments themselves)
                    List<object> ids = args.Count == 1 && args[0] is IList ? ((IList)args[0]).Cast<object>().ToList() : args;
                    return handler.DeleteAudios(ids) ? "True" : FAILED;
            }
            return FAILED;
        }

        private static int ToInt(object value)
        {
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ReadMessage(Stream stream)
        {
            byte[] header = ReadExactly(stream, 4);
            int length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            if (length < 0 || length > MAX_MESSAGE)
                throw new IOException("Pipe message of " + (uint)length + " bytes refused.");
            return Encoding.UTF8.GetString(ReadExactly(stream, length));
        }

        private static void WriteMessage(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            byte[] frame = new byte[4 + bytes.Length];
            frame[0] = (byte)bytes.Length;
            frame[1] = (byte)(bytes.Length >> 8);
            frame[2] = (byte)(bytes.Length >> 16);
            frame[3] = (byte)(bytes.Length >> 24);
            Buffer.BlockCopy(bytes, 0, frame, 4, bytes.Length);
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
