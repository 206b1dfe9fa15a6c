using PhonebookServer.Utils;

namespace PhonebookServer.HttpServer
{
    public class PortManager
    {
        /// <summary>
        /// First port tried for the directory server (the web app starts its search there too).
        /// </summary>
        public const int FIRST_PORT = 10000;

        private const int MAX_PORT = 65535;

        /// <summary>
        /// The first port from FIRST_PORT that nothing on this machine uses; 0 when none is free.
        /// </summary>
        public static int GetNextAvailablePort()
        {
            return GetNextAvailablePort(FIRST_PORT);
        }

        public static int GetNextAvailablePort(int from)
        {
            for (int port = from; port <= MAX_PORT; port++)
            {
                if (!NetworkUtil.PortInUse(port))
                    return port;
            }
            return 0;
        }
    }
}
