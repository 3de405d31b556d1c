/*
 * Runs the SelbeRia host as a Windows service named AgentService, with pause and continue enabled
 * and the caller's wait event passed in.
 */
namespace ServiceHosting
{
    static class ServiceEntry
    {
        public static string ServiceName = "AgentService";

        internal static void RunService(System.Threading.AutoResetEvent waiter)
        {
            System.ServiceProcess.ServiceBase.Run(new SelbeRia.SelbeRia(waiter){
                ServiceName = ServiceEntry.ServiceName,
                CanPauseAndContinue = true
            });
        }
    }
}
