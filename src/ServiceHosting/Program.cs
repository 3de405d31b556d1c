using System.Threading;

namespace ServiceHosting
{
    static class Program
    {
        /// <summary>
        /// Entry point of the service executable; the service host calls it, then OnStart.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceEntry.RunService(new AutoResetEvent(false));
        }
    }
}
