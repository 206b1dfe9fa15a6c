// Stand-in for the ACME client letsencrypt.exe (plain stand-in): it asks no ACME server for a
// certificate; each run appends its time and arguments (--renew, --forcerenewal, or --plugin
// manual --manualhost ... for a new certificate) as one line to letsencrypt.log beside the exe.
using System;
using System.IO;

namespace Acme
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "letsencrypt.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
