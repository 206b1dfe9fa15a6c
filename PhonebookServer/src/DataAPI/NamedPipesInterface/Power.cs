using System;

namespace PhonebookServer.DataAPI.NamedPipesInterface
{
    /// <summary>
    /// Power commands over the pipe: the web app checks that the program runs and ends it.
    /// </summary>
    public class Power
    {
        public Power()
        {
        }

        /// <summary>
        /// make a quick check
        /// </summary>
        public bool CheckOnline()
        {
            return true;
        }

        /// <summary>
        /// Ends the whole program (servers and window).
        /// </summary>
        public void ShutDown()
        {
            Environment.Exit(Environment.ExitCode);
        }
    }
}
