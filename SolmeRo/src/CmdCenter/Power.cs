using System;

namespace SolmeRo.CmdCenter
{
    class Power
    {
        #region Startup command through IPC
        public Power()
        {

        }
        #endregion

        /// <summary>
        /// make a quick check
        /// </summary>
        /// <returns></returns>
        public bool CheckOnline()
        {
            return true;
        }

        #region shutdown command through IPC
        public void ShutDown()
        {
            #region Kill the whole application
            System.Environment.Exit(System.Environment.ExitCode);
            #endregion
        }
        #endregion
    }
}
