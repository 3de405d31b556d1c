using System.Threading;
using Xunit;

namespace SelbeRia.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// The service as its host starts it.
        /// </summary>
        class HostedService : SelbeRia
        {
            public HostedService(AutoResetEvent waiter) : base(waiter)
            {
            }

            public void Begin()
            {
                OnStart(new string[0]);
            }

            public void End()
            {
                OnStop();
            }
        }

        [Fact]
        public void WithoutUseServerTheServiceIsAskedToStopAndWithItNot()
        {
            TestEnvironment.WriteSettings(null, "device_guid", "");
            AutoResetEvent waiter = new AutoResetEvent(false);
            new HostedService(waiter).Begin();
            Assert.True(waiter.WaitOne(5000));

            TestEnvironment.WriteSettings(null, "device_guid", "", "use_server", "true");
            waiter = new AutoResetEvent(false);
            HostedService service = new HostedService(waiter);
            service.Begin();
            Assert.False(waiter.WaitOne(3000));
            service.End();
        }
    }
}
