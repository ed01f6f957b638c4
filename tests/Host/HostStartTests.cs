using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaDex.Tests.Host
{
    public class HostStartTests
    {
        [Fact]
        public void Start_loads_the_modules_and_their_drivers()
        {
            using var host = new TestHost();

            Assert.Contains("Ls625Module", host.App.LoadedModules);
            Assert.Contains(host.App.Drivers.Drivers, d => d.DriverName == "Ls625");
            Assert.Contains(host.App.Drivers.Drivers, d => d.DriverName == "Dual625" && d.OwnedDrivers.Count == 2);
        }
    }
}
