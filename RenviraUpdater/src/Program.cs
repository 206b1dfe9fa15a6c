/*
 * Entry point that needs exactly three arguments: the target directory, the update archive and the
 * IIS site name. It logs them and runs one Updater pass; any other argument count exits silently.
 */
using System;
using System.Diagnostics;

using RenviraUpdater.Update;
using RenviraUpdater.Logger;

namespace RenviraUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 3)
                return;

            string retoreDir = args[0];
            string tgzFile = args[1];
            string webSite = args[2];

            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Program]setup updater, target directory=" + retoreDir + "||update file=" + tgzFile + "||update web site=" + webSite);

            Updater updater = new Updater(retoreDir, tgzFile, webSite);
            updater.update();
        }
    }
}
