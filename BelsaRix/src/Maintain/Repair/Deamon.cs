/*
 * Restarts the UDP server through ForceStart when its static Instance is null.
 */
using BelsaRix.Core;
namespace BelsaRix.Maintain.Repair
{
    public class Deamon
    {
        public Deamon() { }

        public void Repair()
        {
            if (UdpServer.Instance == null)
                UdpServer.GetInstance()?.ForceStart();
        }
    }
}
